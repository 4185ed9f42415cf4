/*
 * Turns an HTTP query string into a UI or debug command record, and answers bad input by throwing
 * ApiFailure with status 400. The snapshot must parse as a GUID in the "N" format of 32 hex
 * digits, but the record keeps the original string. Fields that the chosen action does not use are
 * set to null or 0.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NivalisModdingToolkit;

internal sealed record UiCommand(string Action, string Snapshot, int? Id, string? Direction)
{
    public static UiCommand Parse(System.Collections.Specialized.NameValueCollection query)
    {
        var action = query["action"];
        if (action is not ("open-settings" or "close-settings" or "click" or "select" or "submit" or "cancel" or "move"))
            throw new ApiFailure(400, "action must be open-settings, close-settings, click, select, move, submit, or cancel.");
        var snapshot = query["snapshot"];
        // Parsing only checks the format; the parsed Guid is thrown away.
        if (!Guid.TryParseExact(snapshot, "N", out _)) throw new ApiFailure(400, "Supply SnapshotId from GET /ui.");
        int? id = null;
        // Id is read only for click and select, so an id sent with any other action is ignored and
        // stays null.
        if (action is "click" or "select")
            id = int.TryParse(query["id"], System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var value) ? value :
                throw new ApiFailure(400, "click/select requires a control id from GET /ui.");
        var direction = query["direction"];
        // Direction is stored for every action but checked only for move, so other actions may
        // carry any direction text or null.
        if (action == "move" && direction is not ("up" or "down" or "left" or "right"))
            throw new ApiFailure(400, "move requires direction=up, down, left, or right.");
        return new UiCommand(action, snapshot!, id, direction);
    }
}

internal sealed record DebugCommand(string Action, string Snapshot, float X, float Y, float Z, int CharacterId, int Choice)
{
    public static DebugCommand Parse(System.Collections.Specialized.NameValueCollection query)
    {
        // Parsing can produce NaN or infinity, for example from an overflowing "1e40", so IsFinite
        // rejects those as well as missing or unreadable values.
        float Coordinate(string name)
        {
            if (!float.TryParse(query[name], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var value) || !float.IsFinite(value))
                throw new ApiFailure(400, $"{name} must be a finite world coordinate.");
            return value;
        }

        int Integer(string name) =>
            int.TryParse(query[name], System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var value) ? value :
                throw new ApiFailure(400, $"{name} must be an integer.");

        var action = query["action"];
        if (action is not ("teleport" or "start-dialogue" or "advance-dialogue" or "choose-dialogue"))
            throw new ApiFailure(400, "action must be teleport, start-dialogue, advance-dialogue, or choose-dialogue.");
        if (!Guid.TryParseExact(query["snapshot"], "N", out _)) throw new ApiFailure(400, "Supply SnapshotId from GET /debug.");
        // Other actions get 0 without reading the query, so the negative check below can only fail
        // for choose-dialogue.
        var choice = action == "choose-dialogue" ? Integer("choice") : 0;
        if (choice < 0) throw new ApiFailure(400, "choice must be non-negative.");
        // Coordinates are read only for teleport, in the order x, y, z, so the first bad one is
        // the one reported; characterId is read only for start-dialogue.
        return new DebugCommand(action!, query["snapshot"]!, action == "teleport" ? Coordinate("x") : 0,
            action == "teleport" ? Coordinate("y") : 0, action == "teleport" ? Coordinate("z") : 0,
            action == "start-dialogue" ? Integer("characterId") : 0, choice);
    }
}
