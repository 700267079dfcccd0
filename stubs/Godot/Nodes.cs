// Stands in for the Godot engine (GodotSharp 4.4.1): nodes, the scene tree under /root, and the window.
namespace Godot;

public class Node : GodotObject
{
    public const long NotificationWMCloseRequest = 1006;
    public enum ProcessModeEnum : long { Inherit, Pausable, WhenPaused, Always, Disabled }

    private static int _unnamed;
    private readonly List<Node> _children = new();
    private Node? _parent;
    private bool _ready;
    internal SceneTree? Tree;

    public StringName Name { get; set; } = "";
    public string SceneFilePath { get; set; } = "";
    public ProcessModeEnum ProcessMode { get; set; }

    public virtual void _Ready() { }
    public virtual void _Process(double delta) { }
    public virtual void _ExitTree() { }

    public SceneTree GetTree() => Tree!;
    public Window GetWindow() => this as Window ?? _parent!.GetWindow();
    public NodePath GetPath() => (_parent is null ? "/" : _parent.GetPath() + "/") + Name;

    public T GetNodeOrNull<T>(NodePath path) where T : class
    {
        string text = path.ToString();
        Node? node = text.StartsWith('/') ? Tree?.Root : this;
        foreach (string name in text.Split('/', StringSplitOptions.RemoveEmptyEntries).Skip(text.StartsWith('/') ? 1 : 0))
            node = node?._children.FirstOrDefault(child => child.Name.ToString() == name);
        return (node as T)!;
    }

    public T GetNode<T>(NodePath path) where T : class
    {
        var node = GetNodeOrNull<T>(path);
        if (node is null) GD.PushError($"Node not found: \"{path}\" (relative to \"{GetPath()}\").");
        return node!;
    }

    public void AddChild(Node node)
    {
        if (node.Name.ToString().Length == 0) node.Name = $"@{node.GetType().Name}@{++_unnamed}";
        node._parent = this;
        _children.Add(node);
        if (Tree is not null) node.Enter(Tree);
    }

    // Godot frees the node at the end of the frame.
    public void QueueFree()
    {
        if (Tree is null) Free();
        else Tree.QueuedForFree.Add(this);
    }

    /// <summary>
    /// Only detaches the node, running _ExitTree on it and its descendants if it is in the tree;
    /// its children stay attached and the object stays usable, unlike Godot, where Free deletes the
    /// node and its children.
    /// </summary>
    public void Free()
    {
        if (Tree is not null) Exit();
        _parent?._children.Remove(this);
        _parent = null;
    }

    // Children enter after their parent and are ready before it, as in Godot.
    private void Enter(SceneTree tree)
    {
        Tree = tree;
        foreach (var child in _children.ToArray()) child.Enter(tree);
        if (!_ready) { _ready = true; _Ready(); }
    }

    private void Exit()
    {
        foreach (var child in Enumerable.Reverse(_children.ToArray())) child.Exit();
        _ExitTree();
        Tree = null;
    }

    internal IEnumerable<Node> InTreeOrder() => _children.ToArray().SelectMany(child => child.InTreeOrder()).Prepend(this);

    internal bool CanProcess(bool paused) => EffectiveProcessMode switch
    {
        ProcessModeEnum.Always => true,
        ProcessModeEnum.WhenPaused => paused,
        ProcessModeEnum.Disabled => false,
        _ => !paused
    };
    private ProcessModeEnum EffectiveProcessMode => ProcessMode == ProcessModeEnum.Inherit && _parent is not null ? _parent.EffectiveProcessMode : ProcessMode;
}

public class MainLoop : GodotObject { }

public class SceneTree : MainLoop
{
    internal readonly List<Node> QueuedForFree = new();
    public Window Root { get; } = new() { Name = "root" };
    public Node? CurrentScene { get; set; }
    public bool Paused { get; set; }
    public bool AutoAcceptQuit { get; set; } = true;
    // Set by Quit: the host ends with this code.
    internal int? ExitCode;

    public SceneTree() => Root.Tree = this;

    public void Quit(int exitCode = 0) => ExitCode ??= exitCode;

    // One frame: every node that may process gets _Process in tree order, then queued nodes are freed.
    internal void Frame(double delta)
    {
        foreach (var node in Root.InTreeOrder())
            if (node.Tree == this && node.CanProcess(Paused)) node._Process(delta);
        foreach (var node in QueuedForFree.ToArray()) node.Free();
        QueuedForFree.Clear();
    }
}

public class Viewport : Node
{
    /// <summary>
    /// Does nothing in this stub; in Godot it marks the current input event as handled so that it
    /// stops propagating.
    /// </summary>
    public void SetInputAsHandled() { }
}

public class Window : Viewport
{
    public enum ModeEnum : long { Windowed, Minimized, Maximized, Fullscreen, ExclusiveFullscreen }
    public delegate void WindowInputEventHandler(InputEvent @event);
    public event WindowInputEventHandler? WindowInput;

    public ModeEnum Mode { get; set; }
    public int CurrentScreen { get; set; }
    public Vector2I Size { get; set; }
    public Vector2I Position { get; set; }
    /// <summary>
    /// Always true in this stub; Godot reports whether the window really has focus.
    /// </summary>
    public bool HasFocus() => true;
}

public class InputEvent : Resource { }
public class InputEventWithModifiers : InputEvent
{
    public bool AltPressed { get; set; }
}

public class InputEventKey : InputEventWithModifiers
{
    public bool Pressed { get; set; }
    public bool Echo { get; set; }
    public Key Keycode { get; set; }
    public Key KeyLabel { get; set; }
    public Key PhysicalKeycode { get; set; }
    public long Unicode { get; set; }
}

public enum Key : long { None = 0, Enter = 4194309, KpEnter = 4194435 }
