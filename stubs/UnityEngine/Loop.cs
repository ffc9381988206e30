// Stand-in for the Unity engine: the frame loop the host drives (EngineLoop), Time, Debug and Resources, plain; only what the plug-ins and the other stand-ins call.
using System;
using System.Collections.Generic;

namespace UnityEngine;

public static class Time
{
    /// <summary>Seconds since the loop started; during FixedUpdate it is the fixed time, as in the engine.</summary>
    public static float time { get; internal set; }
    public static float deltaTime { get; internal set; }
    public static float fixedDeltaTime { get; set; } = 0.02f;
}

/// <summary>The host's frame loop: each Frame runs FixedUpdate steps, Update and LateUpdate.</summary>
public static class EngineLoop
{
    private static readonly List<MonoBehaviour> s_behaviours = new();
    private static double s_time;
    private static double s_fixedTime;

    internal static void Register(MonoBehaviour behaviour) => s_behaviours.Add(behaviour);

    /// <summary>
    /// Advances Time.time by deltaTime; runs FixedUpdate once per Time.fixedDeltaTime that has passed,
    /// then Update and LateUpdate, each on live, enabled behaviours whose GameObject is active in the
    /// hierarchy. A behaviour gets FixedUpdate and LateUpdate only once the loop has found it runnable
    /// at the start of a frame or at its turn for Update.
    /// </summary>
    public static void Frame(float deltaTime = 1f / 60f)
    {
        s_time += deltaTime;

        foreach (var behaviour in Snapshot())
            Join(behaviour);

        while (s_fixedTime + Time.fixedDeltaTime <= s_time + 1e-7)
        {
            s_fixedTime += Time.fixedDeltaTime;
            Time.time = (float)s_fixedTime;
            Time.deltaTime = Time.fixedDeltaTime;
            foreach (var behaviour in Snapshot())
            {
                if (behaviour.Runnable && behaviour.m_joined)
                    behaviour.Call("FixedUpdate");
            }
        }

        Time.time = (float)s_time;
        Time.deltaTime = deltaTime;
        foreach (var behaviour in Snapshot())
        {
            Join(behaviour);
            if (behaviour.Runnable)
                behaviour.Call("Update");
        }

        foreach (var behaviour in Snapshot())
        {
            if (behaviour.Runnable && behaviour.m_joined)
                behaviour.Call("LateUpdate");
        }
    }

    /// <summary>Runs frames of deltaTime (the last one shorter if needed) until seconds have passed.</summary>
    public static void Run(float seconds, float deltaTime = 1f / 60f)
    {
        var end = s_time + seconds;
        while (end - s_time > 1e-6)
            Frame((float)Math.Min(deltaTime, end - s_time));
    }

    private static void Join(MonoBehaviour behaviour)
    {
        if (behaviour.Runnable)
            behaviour.m_joined = true;
    }

    private static MonoBehaviour[] Snapshot()
    {
        s_behaviours.RemoveAll(behaviour => !behaviour);
        return s_behaviours.ToArray();
    }
}

/// <summary>Prints to stdout: plain for Log, with an [Error]/[Exception] prefix otherwise.</summary>
public static class Debug
{
    public static void Log(object message) => Write(string.Empty, message);
    public static void LogError(object message) => Write("[Error] ", message);

    public static void LogException(Exception exception) => LogException(exception, null);

    public static void LogException(Exception exception, Object context) => Console.WriteLine("[Exception] " + exception);

    private static void Write(string prefix, object message) => Console.WriteLine(prefix + (message?.ToString() ?? "Null"));
}

public static class Resources
{
    /// <summary>Every live object of type T, inactive ones and assets included.</summary>
    public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.AllLive<T>();
}
