// The start: builds what the station's Unity scene holds and runs its frames in real time until Ctrl+C.
// It runs in a folder that holds auth.txt and the movies folder.
using System;
using System.Diagnostics;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

public static class Program
{
    // The scene: a TVPlayer with its VideoPlayer and volume Slider, and the TwitchStream that drives it.
    public static TwitchStream Scene()
    {
        TVPlayer player = new TVPlayer { videoPlayer = new VideoPlayer(), volumeSlider = new Slider() };
        return new TwitchStream { player = player };
    }

    public static void Main()
    {
        Scene();
        bool quit = false;
        Console.CancelKeyPress += (sender, e) =>
        {
            e.Cancel = true;
            quit = true;
        };
        Stopwatch clock = Stopwatch.StartNew();
        while (!quit)
        {
            float deltaTime = (float)clock.Elapsed.TotalSeconds;
            clock.Restart();
            Engine.Frame(deltaTime);
            Thread.Sleep(16);
        }
        Engine.Quit();
    }
}
