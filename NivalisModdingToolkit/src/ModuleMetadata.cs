using System;
using System.IO;
using System.Linq;
using System.Collections.Immutable;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;

namespace NivalisModdingToolkit;

/// <summary>
/// A stable module's declaration, read from an assembly before the module is loaded. A malformed
/// declaration is still a distinct, observable state: the diagnostic needs an id, a label, and a
/// contract version to name the module at all. <see cref="Metadata"/> and <see cref="Malformed"/>
/// are never both set.
/// </summary>
internal sealed record ModuleDeclaration(ToolkitModuleMetadata? Metadata, string? Malformed)
{
    public static ModuleDeclaration Valid(ToolkitModuleMetadata metadata) => new(metadata, null);
    public static ModuleDeclaration Invalid(string problem) => new(null, problem);
}

/// <summary>
/// Reads a module's declaration from its assembly without executing any of its code. The attribute is
/// declared in the reserved <c>NivalisModdingToolkit</c> namespace, so scanning the assembly metadata
/// cannot be spoofed by a lookalike from any other namespace. Loading an assembly just to discover its
/// module is what the installed-module boundary rejects; this gives the availability inventory and the
/// admission chain a declaration without crossing it.
/// </summary>
internal static class ModuleMetadataReader
{
    /// <summary>
    /// Compared against the type reference's simple name in metadata, so nameof keeps it in step
    /// with the attribute's actual name.
    /// </summary>
    private const string AttributeName = nameof(ToolkitModuleAttribute);

    // The one place the declaration's shape is spelled. It is referenced, never inlined, so a rename
    // breaks the build instead of quietly declaring nothing.
    private static readonly string AttributeNamespace =
        typeof(ToolkitModuleAttribute).Namespace!;

    /// <summary>
    /// Finds the module declaration in a candidate. The candidate carries an error when the file cannot
    /// be read or is not a .NET assembly, and no metadata when it declares no module, which the inventory
    /// presents as its own distinct state.
    /// </summary>
    public static ModuleCandidate Inspect(string path)
    {
        byte[] bytes;
        try
        {
            bytes = File.ReadAllBytes(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Error set and metadata null: an unreadable file is a read error, not a module that
            // declares nothing.
            return new ModuleCandidate(path, null, ex.Message, null);
        }
        return Inspect(path, bytes);
    }

    public static ModuleCandidate Inspect(string path, byte[] bytes)
    {
        ModuleDeclaration? declaration;
        try
        {
            declaration = Read(bytes);
        }
        catch (BadImageFormatException ex)
        {
            return new ModuleCandidate(path, null, ex.Message, null);
        }
        // A null declaration leaves metadata, error and problem all null, which is the "declares
        // no module" state.
        return new ModuleCandidate(path, declaration?.Metadata, null, declaration?.Malformed);
    }

    /// <summary>
    /// The module declaration, a malformed one, or <c>null</c> when the bytes declare no module.
    /// Throws <see cref="BadImageFormatException"/> when the bytes declare no assembly at all.
    /// </summary>
    public static ModuleDeclaration? Read(byte[] assembly)
    {
        // The metadata reader and attribute values borrow from this PE image, so all decoding
        // finishes before it is disposed.
        using var pe = new PEReader(ImmutableArray.Create(assembly));
        if (!pe.HasMetadata)
        {
            throw new BadImageFormatException("Not a .NET assembly (no metadata).");
        }
        var reader = pe.GetMetadataReader();
        if (!reader.IsAssembly)
        {
            // A netmodule has metadata but no assembly manifest, so it has no assembly-level
            // attributes to scan.
            throw new BadImageFormatException("Not a .NET assembly (module without an assembly manifest).");
        }
        // Only assembly-level attributes are scanned, and the first matching one wins; any later
        // duplicate is ignored.
        foreach (var handle in reader.GetAssemblyDefinition().GetCustomAttributes())
        {
            var custom = reader.GetCustomAttribute(handle);
            if (IsToolkitModule(reader, custom.Constructor))
            {
                // Decoding can throw BadImageFormatException, such as for an enum argument, and
                // Inspect reports that as an error, not as a malformed declaration.
                return Decode(custom.DecodeValue(new AttributeTypes()));
            }
        }
        return null;
    }

    internal static ModuleDeclaration Decode(CustomAttributeValue<object?> value)
    {
        var args = value.FixedArguments;
        // The count is checked first so the indexing into args below cannot go out of range.
        if (args.Length != 3)
        {
            return ModuleDeclaration.Invalid($"expected 3 constructor arguments, found {args.Length}");
        }
        if (args[0].Value is not string id)
        {
            return ModuleDeclaration.Invalid("the id is not a string");
        }
        if (args[1].Value is not string label)
        {
            return ModuleDeclaration.Invalid("the label is not a string");
        }
        if (args[2].Value is not int contractVersion)
        {
            return ModuleDeclaration.Invalid("the contract version is not an int");
        }
        // A missing named argument gives a default entry whose Value is null, so an absent or
        // non-bool EnabledByDefault reads as false.
        var enabledByDefault = Named(value, nameof(ToolkitModuleAttribute.EnabledByDefault)) is bool b && b;
        // An absent or non-int Order falls back to 0.
        var order = Named(value, nameof(ToolkitModuleAttribute.Order)) is int o ? o : 0;
        return ModuleDeclaration.Valid(new ToolkitModuleMetadata(id, label, contractVersion, enabledByDefault, order));
    }

    private static object? Named(CustomAttributeValue<object?> value, string name) =>
        value.NamedArguments.FirstOrDefault(named => named.Name == name).Value;

    /// <summary>
    /// The attribute type, matched by namespace and simple name. Constructor arguments are primitives,
    /// so the declaring assembly is never resolved or needed: a lookalike attribute in any other
    /// namespace is simply not found.
    /// </summary>
    private static bool IsToolkitModule(MetadataReader reader, EntityHandle constructor)
    {
        // A constructor defined in the scanned assembly itself is a MethodDefinition, so an
        // assembly's own copy of the attribute never matches.
        if (constructor.Kind != HandleKind.MemberReference)
        {
            return false;
        }
        var parent = reader.GetMemberReference((MemberReferenceHandle)constructor).Parent;
        if (parent.Kind != HandleKind.TypeReference)
        {
            return false;
        }
        var type = reader.GetTypeReference((TypeReferenceHandle)parent);
        // Compares directly against the metadata string heap, so no name string is allocated per
        // attribute.
        return reader.StringComparer.Equals(type.Name, AttributeName)
            && reader.StringComparer.Equals(type.Namespace, AttributeNamespace);
    }

    /// <summary>
    /// Only ever reached for the toolkit's own attribute, whose constructor arguments are primitives.
    /// Naming any type anyway keeps the decoder total for any other attribute an assembly carries.
    /// </summary>
    private sealed class AttributeTypes : ICustomAttributeTypeProvider<object?>
    {
        public object? GetPrimitiveType(PrimitiveTypeCode typeCode) => typeCode;
        public object? GetSystemType() => null;
        public object? GetSZArrayType(object? elementType) => null;
        public object? GetTypeFromDefinition(MetadataReader reader, TypeDefinitionHandle handle, byte rawTypeKind) => null;
        public object? GetTypeFromReference(MetadataReader reader, TypeReferenceHandle handle, byte rawTypeKind) => null;
        public object? GetTypeFromSerializedName(string name) => null;
        public PrimitiveTypeCode GetUnderlyingEnumType(object? type) =>
            throw new BadImageFormatException("Unexpected enum argument.");
        public bool IsSystemType(object? type) => false;
    }
}
