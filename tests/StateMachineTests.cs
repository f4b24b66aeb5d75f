/*
 * Checks the order in which BaseStateController calls its states, using states that log each
 * callback into one shared list.
 */
using System.Collections.Generic;
using Xunit;

public class StateMachineTests
{
    class RecordingState : BaseState
    {
        readonly int type;
        readonly List<string> log;

        public RecordingState(int type, List<string> log)
        {
            this.type = type;
            this.log = log;
        }

        public override void EnterState() { base.EnterState(); log.Add("enter " + type); }
        public override void EnterTransition() { base.EnterTransition(); log.Add("transition " + type); }
        public override void UpdateState() { log.Add("update " + type); }
        public override void ExitState() { log.Add("exit " + type); }
        public override int GetStateType() { return type; }
    }

    [Fact]
    public void InitSetAndUpdateRunTheStatesInOrder()
    {
        var log = new List<string>();
        var controller = new BaseStateController();
        var menu = new RecordingState(0, log);
        controller.AddState(menu);
        controller.AddState(menu);
        controller.AddState(new RecordingState(1, log));

        controller.InitState(0);
        controller.Update();
        controller.Update();
        Assert.True(controller.IsInState(0));

        controller.SetState(1);
        controller.SetState(1);
        controller.Update();
        controller.Update();
        controller.SetState(1);

        Assert.True(controller.IsInState(1));
        // InitState logs no enter. The two updates then show one transition and one update.
        // Repeating SetState(1) before an update adds nothing, while SetState(1) after updating
        // exits state 1 and enters it again.
        Assert.Equal(new[] { "transition 0", "update 0", "exit 0", "enter 1", "transition 1", "update 1", "exit 1", "enter 1" }, log);
    }
}
