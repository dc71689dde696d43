using Godot;

var tree = new SceneTree();
tree.Step();
