/*
 * A small state machine in which states register once and are looked up by the integer each
 * returns from GetStateType. Switching calls ExitState on the old state and EnterState on the new
 * one, which raises the enter-transition flag. The next Update then runs EnterTransition, which in
 * the base class clears the flag, and later Updates run UpdateState.
 */
using System.Collections.Generic;

public class BaseState
{
    protected bool inEnterTransition;

    public BaseState()
    {
        inEnterTransition = true;
    }

    public bool InEnterTransition
    {
        get { return inEnterTransition; }
        set { inEnterTransition = value; }
    }

    public virtual void EnterTransition()
    {
        inEnterTransition = false;
    }

    public virtual void EnterState()
    {
        inEnterTransition = true;
    }

    public virtual void UpdateState()
    {

    }

    public virtual void ExitState()
    {

    }

    public virtual int GetStateType()
    {
        return -1;
    }
}

public class BaseStateController
{
    private List<BaseState> listOfStates;
    private BaseState currentState;

    public BaseStateController()
    {
        listOfStates = new List<BaseState>();
    }

    public BaseState CurrentState
    {
        get { return currentState; }
        set { currentState = value; }
    }

    public void InitState(int initState)
    {
        // Unlike SetState, this calls neither ExitState nor EnterState; it only raises the flag,
        // so the first Update runs the transition. GetState returns null for an unregistered type.
        currentState = GetState(initState);
        currentState.InEnterTransition = true;
    }

    public void AddState(BaseState newState)
    {
        if (!listOfStates.Contains(newState))
        {
            listOfStates.Add(newState);
        }
    }

    public void SetState(int newState)
    {
        BaseState state = GetState(newState);

        // Selecting the state that is still in its enter transition is ignored. Once that state
        // has finished its transition, selecting it again exits and re-enters it.
        if (state == currentState && currentState.InEnterTransition == true)
        {
            return;
        }
        else
        {
            if (currentState != null)
            {
                currentState.ExitState();
            }

            currentState = state;
            currentState.EnterState();
        }
    }

    public BaseState GetState(int stateType)
    {
        foreach (BaseState item in listOfStates)
        {
            if (item.GetStateType() == stateType)
            {
                return item;
            }
        }

        return null;
    }

    public void Start()
    {

    }

    public void Update()
    {
        if (currentState.InEnterTransition)
        {
            currentState.EnterTransition();
        }
        else
        {
            currentState.UpdateState();
        }
    }

    public bool IsInState(int stateType)
    {
        return currentState.GetStateType() == stateType;
    }
}
