/*
 * Catalogues the movies folder at Start and plays one movie, or a series' episodes in order, on
 * the VideoPlayer. Movie ids index movies; series ids index series, and each series lists its
 * episodes' movie ids. Schedule and SeriesSchedule set the episode queue and call Play; when a
 * clip ends, EndReached plays the next queued episode or clears isStarted. Start must run before
 * any scheduling, since it fills both lists and hooks the end event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

[Serializable]
public class Movie
{
    public string movieName;
    public string file;
}

[Serializable]
public class Series
{
    public string seriesName;
    public List<int> episodes = new List<int>();
}

public class TVPlayer : MonoBehaviour
{

    public bool isStarted;
    public List<Movie> movies = new List<Movie>();
    public List<Series> series = new List<Series>();
    public Slider volumeSlider;
    public VideoPlayer videoPlayer;

    // The episodes of the scheduled series that are still to play.
    private Queue<int> episodeQueue = new Queue<int>();

    private void Start()
    {
        // Every file under the movies folder is a movie, with ids in the ordinal order of the paths. Each subfolder is
        // a series whose episodes are its files.
        string[] files = Directory.GetFiles("movies", "*", SearchOption.AllDirectories);
        Array.Sort(files, StringComparer.Ordinal);
        foreach (string file in files)
        {
            string folder = Path.GetDirectoryName(Path.GetRelativePath("movies", file));
            // Files directly in movies have an empty folder and join no series.
            if (folder != "")
            {
                Series episodeOf = series.Find(s => s.seriesName == folder);
                if (episodeOf == null)
                {
                    episodeOf = new Series { seriesName = folder };
                    series.Add(episodeOf);
                }
                // movies.Count is the id the file gets on the next line, so the third sorted file
                // is listed as episode id 2.
                episodeOf.episodes.Add(movies.Count);
            }
            movies.Add(new Movie { movieName = Path.GetFileNameWithoutExtension(file), file = file });
        }
        videoPlayer.loopPointReached += EndReached;
    }

    public bool MovieInSeries(int id)
    {
        return series.Exists(s => s.episodes.Contains(id));
    }

    public void Schedule(int id, long startTime)
    {
        episodeQueue.Clear();
        Play(id, startTime);
    }

    public void SeriesSchedule(int id, long startTime)
    {
        // This id indexes series, not movies; a series is only created with an episode, so Dequeue
        // has one to take.
        episodeQueue = new Queue<int>(series[id].episodes);
        Play(episodeQueue.Dequeue(), startTime);
    }

    public void SetVolume(float volume)
    {
        videoPlayer.SetDirectAudioVolume(0, volume);
    }

    private void Play(int id, long startTime)
    {
        isStarted = true;
        videoPlayer.url = movies[id].file;
        // A showing that started earlier is joined where it stands now.
        videoPlayer.time = (DateTime.Now - DateTime.FromBinary(startTime)).TotalSeconds;
        videoPlayer.Play();
    }

    private void EndReached(VideoPlayer source)
    {
        if (episodeQueue.Count > 0)
        {
            // Following episodes start from the beginning, as their start time is now.
            Play(episodeQueue.Dequeue(), DateTime.Now.ToBinary());
        }
        else
        {
            isStarted = false;
        }
    }
}
