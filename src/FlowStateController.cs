/*
 * Keeps one object alive across scene loads and passes each frame to a BaseStateController that
 * holds a menu state and a battle state, identified by the FlowStates values cast to int. Awake
 * builds that controller only on an instance that is not discarded. After that, SetState switches
 * state, and switching loads the new state's scene. Each frame the state controller updates first,
 * then Escape calls only the handler registered last, so a screen opened on top should register
 * after the ones below it and unregister when it closes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Moves the game between its scenes: one state a scene. Entering a state loads its scene; its
/// enter transition (next frame) starts the scene's music. Also runs the back (Escape) key.
/// </summary>
public class FlowStateController : UnitySingleton<FlowStateController>
{
    public enum FlowStates
    {
        Menu,
        Battle
    }

    private BaseStateController stateController;
    // The Escape key runs the latest registered handler.
    private List<Action> backButtonHandlers = new List<Action>();

    public override void Awake()
    {
        base.Awake();

        // A discarded instance skips the persistence and state setup below, so stateController
        // stays unset on it.
        if (discarded)
        {
            return;
        }

        DontDestroyOnLoad(gameObject);

        stateController = new BaseStateController();
        // GetStateType returns the FlowStates value cast to int, the same int that SetState and
        // InitState receive.
        stateController.AddState(new MenuState());
        stateController.AddState(new BattleState());
        // Starts in the scene already loaded, so only its music starts.
        stateController.InitState((int)(IsInBattleScene() ? FlowStates.Battle : FlowStates.Menu));
    }

    public override bool Update()
    {
        if (!base.Update())
        {
            return false;
        }

        stateController.Update();

        // GetKeyDown is true only on the frame the key goes down, so one press calls one handler;
        // with no handler registered the press does nothing.
        if (Input.GetKeyDown(KeyCode.Escape) && backButtonHandlers.Count > 0)
        {
            backButtonHandlers[backButtonHandlers.Count - 1]();
        }

        return true;
    }

    public void SetState(FlowStates state)
    {
        stateController.SetState((int)state);
    }

    public bool IsInMenuScene()
    {
        // Both checks compare the active scene's name with the names the states pass to LoadScene.
        return SceneManager.GetActiveScene().name == "Menu";
    }

    public bool IsInBattleScene()
    {
        return SceneManager.GetActiveScene().name == "Battle";
    }

    public void RegisterBackButton(Action handler)
    {
        backButtonHandlers.Add(handler);
    }

    public void UnregisterBackButton(Action handler)
    {
        // List.Remove drops only the first equal delegate, so a handler registered twice leaves
        // one copy behind.
        backButtonHandlers.Remove(handler);
    }

    private class MenuState : BaseState
    {
        public override void EnterState()
        {
            base.EnterState();
            SceneManager.LoadScene("Menu");
        }

        public override void EnterTransition()
        {
            base.EnterTransition();
            AudioManager.Instance.PlayMenuMusic();
        }

        public override int GetStateType()
        {
            return (int)FlowStates.Menu;
        }
    }

    private class BattleState : BaseState
    {
        public override void EnterState()
        {
            base.EnterState();
            SceneManager.LoadScene("Battle");
        }

        public override void EnterTransition()
        {
            base.EnterTransition();
            AudioManager.Instance.PlayBattleMusic();
        }

        public override int GetStateType()
        {
            return (int)FlowStates.Battle;
        }
    }
}
