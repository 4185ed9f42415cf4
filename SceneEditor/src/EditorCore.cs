/*
 * Keeps an undo stack of scene edits and takes over input while the editor is open. EditHistory
 * stores one restore callback per applied change and replays them newest first. EditorInput shows
 * a time-pausing UIPanel and disables the enabled input actions; Dispose reverses both and gathers
 * any failures into one exception.
 */
using Il2CppInterop.Runtime;
using Nivalis;
using Nivalis.Dialogue;
using UnityEngine;
using UnityEngine.InputSystem;

namespace NivalisModdingToolkit;

internal sealed class EditHistory {
    public const int Capacity=256;
    readonly Stack<Action> undo=new();
    public int Count=>undo.Count;
    public void Apply(Action change,Action restore){
        if(Count>=Capacity)throw new InvalidOperationException("256 edits reached. Undo or reset the session first.");
        // The restore is pushed before the change runs, so a change that throws partway is rolled
        // back by Undo before the exception propagates.
        undo.Push(restore);
        try{change();}
        catch{Undo();throw;}
    }
    public void Undo(){
        if(undo.Count==0)return;
        // Pop comes after the call, so a restore that throws stays on the stack and can be tried
        // again.
        undo.Peek()();undo.Pop();
    }
    public void Reset(){
        List<Exception>?errors=null;
        // Each restore is popped before it runs, so one that fails is dropped while the rest still
        // run.
        while(undo.TryPop(out var restore))try{restore();}catch(Exception e){(errors??=[]).Add(e);}
        if(errors!=null)throw new AggregateException("Some scene edits could not be restored.",errors);
    }
}

internal sealed class EditorInput:IDisposable{
    GameObject?root;
    UIPanel?panel;
    readonly List<InputAction>actions=[];
    public bool Active=>root!=null;
    internal bool PauseRegistered=>panel!=null&&UIManager.InstanceExist(out var ui)&&ui._pauseTimePanels.Contains(panel)&&ui._pauseLock!=null;
    public bool Obscured(){
        if(!Application.isFocused||Camera.main==null||!UIManager.InstanceExist(out var ui))return true;
        if(DialogueUI._instance!=null&&DialogueUI._instance._isOpen)return true;
        // Another visible panel that needs the mouse or pauses time blocks the editor; the
        // editor's own panel is excluded so it never blocks itself.
        foreach(var p in ui._openPanels)
            if(p!=null&&p!=panel&&p.IsVisible&&(p.requiresMouse||p.PauseTime))return true;
        // Before opening, a pointer-driven UI or a zero timescale also counts as obscured.
        return !Active&&(ui.IsPointerRequired||Time.timeScale==0);
    }
    public void Open(){
        if(Active||Obscured())return;
        try{
            root=new GameObject("Scene Object Editor input");
            // The object stays inactive while its components are added and configured, so Unity
            // defers the panel's Awake and OnEnable until its fields are set.
            root.SetActive(false);
            var group=root.AddComponent<CanvasGroup>();
            panel=root.AddComponent<UIPanel>();
            panel._canvasGroup=group;panel._startVisible=true;
            panel.requiresMouse=true;panel.pauseTimeWhenOpen=true;panel.pauseTimeCompletely=true;
            panel.closeWithCancel=false;panel.closeWithPause=false;
            panel.fadeTime=new OptionalFloat(0,true);
            root.SetActive(true);panel.SetVisible(true);
            // The enabled actions are recorded before being disabled, so Dispose re-enables
            // exactly this set.
            foreach(var action in InputSystem.ListEnabledActions())actions.Add(action);
            foreach(var action in actions)action.Disable();
        }catch{Dispose();throw;}
    }
    public void Dispose(){
        List<Exception>?errors=null;
        try{if(panel!=null)panel.SetVisible(false);}catch(Exception e){(errors??=[]).Add(e);}
        // The finally clears both fields even if destruction throws, so Active reads false
        // afterwards.
        try{if(root!=null)UnityEngine.Object.DestroyImmediate(root);}catch(Exception e){(errors??=[]).Add(e);}
        finally{root=null;panel=null;}
        foreach(var action in actions)try{action.Enable();}catch(Exception e){(errors??=[]).Add(e);}
        actions.Clear();
        if(errors!=null)throw new AggregateException("Editor input cleanup failed.",errors);
    }
}
