// Stand-in for the Unity engine: input actions (InputAction, CallbackContext, InputActionAsset, PlayerInput), plain; only what the plug-ins and the other stand-ins call.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem;

/// <summary>An action whose value the host sets; pressed while the value's size is at least 0.5.</summary>
public class InputAction
{
    private float m_value;

    public InputAction(string name = null)
    {
        this.name = name;
    }

    public string name { get; }

    public void SetValue(float value) => m_value = value;

    public bool IsPressed() => Math.Abs(m_value) >= 0.5f;

    internal static T Convert<T>(float value) where T : struct
    {
        if (typeof(T) == typeof(float))
            return (T)(object)value;
        throw new InvalidOperationException($"This stand-in's actions hold a float, not {typeof(T).Name}.");
    }

    /// <summary>What an input callback receives; the host builds it with the action and its value (only the value is kept).</summary>
    public readonly struct CallbackContext
    {
        private readonly float m_value;

        public CallbackContext(InputAction action, float value)
        {
            m_value = value;
        }

        public T ReadValue<T>() where T : struct => Convert<T>(m_value);
    }
}

/// <summary>Actions by name; an unknown name creates the action.</summary>
public class InputActionAsset : Object
{
    private readonly Dictionary<string, InputAction> m_actions = new(StringComparer.OrdinalIgnoreCase);

    public InputAction this[string actionNameOrId]
    {
        get
        {
            if (!m_actions.TryGetValue(actionNameOrId, out var action))
            {
                action = new InputAction(actionNameOrId);
                m_actions.Add(actionNameOrId, action);
            }

            return action;
        }
    }
}

public class PlayerInput : MonoBehaviour
{
    public InputActionAsset actions = new();
}
