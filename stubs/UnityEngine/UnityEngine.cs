// Stand-in for the Unity engine, which can't run here: only the members that the station calls, and Engine, the
// host's part of Unity's player loop, which the start and the tests drive. It renders and decodes nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class WaitForSeconds
    {
        public readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public static class Time
    {
        public static float deltaTime;
    }

    public class MonoBehaviour
    {
        public MonoBehaviour()
        {
            Engine.behaviours.Add(this);
        }

        // As in Unity, the routine runs at once up to its first yield.
        public void StartCoroutine(IEnumerator routine)
        {
            Engine.Resume(routine);
        }
    }

    public static class Engine
    {
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly HashSet<MonoBehaviour> started = new HashSet<MonoBehaviour>();
        // Each waiting coroutine, with the frame it yielded in and the engine time it waits for.
        private static readonly List<(IEnumerator routine, int frame, double wakeTime)> waiting = new List<(IEnumerator, int, double)>();
        private static int frame;
        private static double time;

        // One frame: Start once, before the first Update, then Update on every behaviour, then the coroutines that are due.
        public static void Frame(float deltaTime)
        {
            frame++;
            time += deltaTime;
            Time.deltaTime = deltaTime;
            foreach (MonoBehaviour behaviour in behaviours.ToArray())
            {
                if (started.Add(behaviour))
                {
                    Call(behaviour, "Start");
                }
            }
            foreach (MonoBehaviour behaviour in behaviours.ToArray())
            {
                Call(behaviour, "Update");
            }
            foreach (var entry in waiting.ToArray())
            {
                if (entry.frame < frame && entry.wakeTime <= time)
                {
                    waiting.Remove(entry);
                    Resume(entry.routine);
                }
            }
        }

        // Quitting destroys every behaviour, calling its OnDestroy.
        public static void Quit()
        {
            foreach (MonoBehaviour behaviour in behaviours)
            {
                Call(behaviour, "OnDestroy");
            }
            behaviours.Clear();
            started.Clear();
            waiting.Clear();
        }

        // Runs a coroutine up to its next yield: null waits for the next frame, WaitForSeconds for that much engine time.
        // An exception ends that coroutine only, and is printed.
        internal static void Resume(IEnumerator routine)
        {
            try
            {
                if (routine.MoveNext())
                {
                    double wait = routine.Current is WaitForSeconds delay ? delay.seconds : 0;
                    waiting.Add((routine, frame, time + wait));
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }

        // Unity finds these methods by name, private ones too. An exception is printed and the frame goes on.
        private static void Call(MonoBehaviour behaviour, string name)
        {
            try
            {
                behaviour.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(behaviour, null);
            }
            catch (TargetInvocationException e)
            {
                Console.WriteLine(e.InnerException);
            }
        }
    }
}

namespace UnityEngine.UI
{
    public class Slider
    {
        public float value;
    }
}

namespace UnityEngine.Video
{
    // It prints what it plays, each stop and each volume change. A clip that plays runs for length seconds of
    // engine time, then stops and raises loopPointReached.
    public class VideoPlayer : MonoBehaviour
    {
        public delegate void EventHandler(VideoPlayer source);
        public event EventHandler loopPointReached;

        public string url;
        public double time;
        public double length = 30;
        public bool isPlaying { get; private set; }
        private float volume = 1;

        public void Play()
        {
            isPlaying = true;
            Console.WriteLine("Playing " + url + " from " + time + " s");
        }

        public void Stop()
        {
            isPlaying = false;
            time = 0;
            Console.WriteLine("Stopped " + url);
        }

        public void SetDirectAudioVolume(ushort trackIndex, float volume)
        {
            this.volume = volume;
            Console.WriteLine("Volume " + volume);
        }

        public float GetDirectAudioVolume(ushort trackIndex)
        {
            return volume;
        }

        private void Update()
        {
            if (isPlaying)
            {
                time += Time.deltaTime;
                if (time >= length)
                {
                    isPlaying = false;
                    loopPointReached?.Invoke(this);
                }
            }
        }
    }
}
