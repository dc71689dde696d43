/*
 * The base state has empty hooks that subclasses override. Registering stores the machine and
 * subscribes Initiate to its Started event.
 */
using Godot;

namespace IxveRo.Characters.StateMachine;

public partial class State : RefCounted
{
    protected FiniteStateMachine _stateMachine;

    public void RegisterStateMachine(FiniteStateMachine stateMachine)
    {
        _stateMachine = stateMachine;
        // Each call adds another subscription, so registering twice runs Initiate twice per start.
        _stateMachine.Started += Initiate;
    }

    protected virtual void Initiate() { }
    public virtual void HandleInput(InputEvent @event) { }
    public virtual void Update(double delta) { }
    public virtual void PhysicsUpdate(double delta) { }
    public virtual void EnterState() { }
    public virtual void ExitState() { }
}
