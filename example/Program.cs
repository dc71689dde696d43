// The start: the level that the scenes would hold, built by Level on the engine stand-in in
// stubs/, stepped a frame at a time on commands read from standard input (see README.md).
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using IxveRo.Assets.TileMaps;
using IxveRo.Characters;
using IxveRo.Characters.StateMachine;
using IxveRo.Example;
using IxveRo.Scenes.Elements;
using IxveRo.Scenes.SetPieces;

string[] moves = { "move_left", "move_right", "move_up", "move_down", "jump" };
var tree = new SceneTree();
var level = Level.Build();
void Log(string text) => Console.WriteLine($"{tree.Frame,5}  {text}");
T Node<T>(string path) where T : class => level.GetNode<T>(path);

var player = Node<AbstractPlayer>("AbstractPlayer");
string state = "grounded";
// The state machine is read from the player's private field. Its transitions keep state current
// for the end line, which is why state starts as "grounded", matching the first log.
player.Get("_stateMachine").As<FiniteStateMachine>().Transitioned += to =>
{
    state = to;
    Log($"player {to} at {player.GlobalPosition}");
};
foreach (var sw in level.GetChildren().OfType<Switch>())
{
    sw.SwitchedOn += () => Log($"{sw.Name} on");
    sw.SwitchedOff += () => Log($"{sw.Name} off");
    sw.InteractedWith += () => Log($"{sw.Name} clicks");
}
// Values are polled rather than signalled: each entry keeps its last value, and the first value is
// read when Watch is called, so the starting state is not reported.
var watches = new List<(Func<object> Value, Action<object> Report, object Last)>();
void Watch(Func<object> value, Action<object> report) => watches.Add((value, report, value()));
foreach (var door in level.GetChildren().OfType<Door>())
    Watch(() => door.Open, open => Log($"{door.Name} {((bool)open ? "opens" : "closes")}"));
var lockDoor = Node<MultiswitchLockDoor>("LockDoor");
Watch(() => lockDoor.LightsOn, lit => Log($"LockDoor lights lit: {lit}"));
Node<AnimationPlayer>("Lift/AnimationPlayer").AnimationFinished += _ =>
    Log($"Lift arrives, platform at {Node<Node2D>("Lift/Platform").Position}");
var grate = Node<RemovableGrate>("RemovableGrate");
grate.Unfrozen += () => Log("RemovableGrate unfrozen");
grate.GetNode<AudioStreamPlayer2D>("Clang").Finished += () => Log("RemovableGrate clangs");
var wall = Node<CrumbleWall>("CrumbleWall");
wall.Crumbled += () => Log("CrumbleWall crumbled");
foreach (var piece in wall.GetChildren().OfType<UnfreezableRigidBody>())
    piece.Unfrozen += () => Log($"{piece.Name} unfrozen");
Node<JamTileMap>("TileMap").CellErased += cell => Log($"cell {cell} erased");
var spawner = Node<BoxSpawner>("BoxSpawner");
// Takes the box's first child to be a Sprite2D with a texture.
spawner.ChildEnteredTree += box => Log($"box spawned, {((Sprite2D)box.GetChildren()[0]).Texture!.GetSize()}");
spawner.ChildExitingTree += box => Log($"box despawned at {((Node2D)box).GlobalPosition}");
var fox = Node<AnimationTree>("PursuerFox/AnimationTree");
fox.AnimationStarted += name => Log($"fox {name}");
var obscurer = Node<Obscurer>("Obscurer");
// Only 0 and 1 are named, so a fade is reported once as it starts ("fading") and once as it ends,
// not on every frame.
Watch(() => obscurer.Modulate.A switch { 0 => "faded out", 1 => "faded in", _ => "fading" }, fade => Log($"Obscurer {fade}"));

void Step()
{
    tree.Step();
    for (int i = 0; i < watches.Count; i++)
    {
        var (value, report, last) = watches[i];
        var now = value();
        // Equals(object, object) compares the boxed bools and strings by value; == on object would
        // compare references and report every frame.
        if (Equals(now, last)) continue;
        // The list holds value tuples, so the updated last value must be written back to the list.
        watches[i] = (value, report, now);
        report(now);
    }
}

// The watched values above were read before the level joined the tree, so any change caused by
// joining is reported on the first step.
tree.Root.AddChild(level);
Log($"player grounded at {player.GlobalPosition}");
string? line;
while ((line = Console.ReadLine()) != null)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // Blank lines and lines starting with # are skipped.
    if (words.Length == 0 || words[0].StartsWith('#')) continue;
    // The press lasts exactly one frame: it is parsed as an event, stepped once, then released.
    if (words is ["interact"])
    {
        Input.ParseInputEvent(new InputEventAction { Action = "interact", Pressed = true });
        Step();
        Input.ActionRelease("interact");
    }
    else if (int.TryParse(words[0], out int frames) && frames >= 0 && words.Skip(1).All(moves.Contains))
    {
        // For example, "30 move_right jump" holds those two actions and releases the rest for 30
        // frames; "0" releases all actions without stepping. Any unknown word makes the line fall
        // through to the skipped message.
        foreach (var move in moves)
            if (words.Contains(move)) Input.ActionPress(move);
            else Input.ActionRelease(move);
        for (int i = 0; i < frames; i++) Step();
    }
    else Console.WriteLine($"skipped '{line}': a command is '<frames> [{string.Join(' ', moves)} ...]' or 'interact'");
}
// The camera's limits are printed once, after input ends.
var camera = player.GetNode<Camera2D>("PlayerCamera");
Log($"end: player {state} at {player.GlobalPosition}; camera limits left {camera.LimitLeft}, top {camera.LimitTop}, right {camera.LimitRight}, bottom {camera.LimitBottom}");
