using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test builds the station as the start does, in a folder of its own with auth.txt and a catalogue, logs it in to
// the chat stand-in and runs engine time by frames.
public class StationTests : IDisposable
{
    /// <summary>
    /// Its five-minute interval is long enough that the login test calls Ping itself rather than
    /// waiting.
    /// </summary>
    private static readonly ChatServer chat = new ChatServer(TimeSpan.FromMinutes(5));
    private readonly string folder = Directory.CreateTempSubdirectory().FullName;
    private readonly TwitchStream station;
    private readonly TVPlayer player;

    public StationTests()
    {
        // The station reads auth.txt and the movies folder from the current directory.
        Directory.SetCurrentDirectory(folder);
        File.WriteAllText("auth.txt", "tvstation@tvstation@dranotro@secret");
        // Eleven series of two episodes (ids 0 to 21), then fifteen movies (ids 22 to 36).
        for (int i = 0; i < 11; i++)
        {
            string series = Directory.CreateDirectory("movies/s" + i.ToString("00")).FullName;
            File.WriteAllText(series + "/e1.mp4", "");
            File.WriteAllText(series + "/e2.mp4", "");
        }
        for (int i = 0; i < 15; i++)
        {
            File.WriteAllText("movies/t" + i.ToString("00") + ".mp4", "");
        }
        lock (chat.received)
        {
            // Lines from earlier tests stay in this shared list; clearing it makes the first four
            // lines this test's login.
            chat.received.Clear();
        }
        station = Program.Scene();
        player = station.player;
        // The first frame calls each Start, the two five-second frames let coroutines waiting on
        // engine time resume, and Frames then waits for the station's first reply.
        Engine.Frame(0);
        Engine.Frame(5);
        Engine.Frame(5);
        Frames(() => Replies().Length > 0);
    }

    public void Dispose()
    {
        // Quitting empties the engine's lists, so the next test's Scene starts without this
        // station's behaviours.
        Engine.Quit();
        Directory.Delete(folder, true);
    }

    private static string[] Received()
    {
        lock (chat.received)
        {
            return chat.received.ToArray();
        }
    }

    private static string[] Replies()
    {
        // 19 is the length of "PRIVMSG #dranotro :", so what remains is the message text.
        return Received().Where(line => line.StartsWith("PRIVMSG #dranotro :")).Select(line => line.Substring(19)).ToArray();
    }

    // Runs frames of a millisecond until done holds, for a second of real time at most.
    private static bool Frames(Func<bool> done)
    {
        Stopwatch clock = Stopwatch.StartNew();
        // A second of one-millisecond frames advances engine time by about a second at most, and
        // the sleep lets the server's threads deliver lines.
        while (!done() && clock.ElapsedMilliseconds < 1000)
        {
            Engine.Frame(0.001f);
            Thread.Sleep(1);
        }
        return done();
    }

    // Posts text as nick in #dranotro and returns the station's answer, or null when it gives none.
    private static string Say(string nick, string text)
    {
        // Counting first makes the answer the first reply after the post.
        int count = Replies().Length;
        chat.Post(nick, text);
        Frames(() => Replies().Length > count);
        return Replies().Skip(count).FirstOrDefault();
    }

    private static string MovieList(int firstId)
    {
        // Movies start at id 22, so MovieList(25) runs from t03 to id 35, t13.
        return string.Concat(Enumerable.Range(firstId, 11).Select(id => "(ID: " + id + ") t" + (id - 22).ToString("00") + " - "));
    }

    [Fact]
    public void LogsInWithAuthFieldsAnnouncesAnswersPingAndLogsInAgainWhenDropped()
    {
        Assert.Equal(new[] { "TV Station Connected to Twitch" }, Replies());
        string[] login = { "PASS oauth:secret", "NICK tvstation", "USER tvstation 8 *:tvstation", "JOIN #dranotro" };
        Assert.Equal(login, Received().Take(4));
        chat.Ping();
        Assert.True(Frames(() => Received().Contains("PONG :tmi.twitch.tv")));
        int count = Received().Length;
        chat.Drop();
        Frames(() => !station.client.Connected);
        // Ten engine seconds after the drop, the station must send the same four login lines
        // again.
        Engine.Frame(5);
        Engine.Frame(5);
        Assert.True(Frames(() => Received().Skip(count).Take(4).SequenceEqual(login)));
    }

    [Fact]
    public void PlayStartsALoneMovieOnlyWhileNothingPlays()
    {
        Say("dranotro", "!play 3 99");
        Assert.False(player.isStarted);
        Say("dranotro", "!play 30");
        Assert.True(player.isStarted);
        // Id 30 is t08 and id 31 is t09, so a url still on t08 shows that a play is ignored while
        // one plays.
        Say("dranotro", "!play 31");
        Assert.Equal("movies/t08.mp4", player.videoPlayer.url);
    }

    [Fact]
    public void ListAnswersElevenLoneMoviesFromTheIdOrAFallback()
    {
        Assert.Equal(MovieList(25), Say("dranotro", "!list 25"));
        // Out-of-range ids fall back: below the range to 22, above it to 26, whose eleven entries
        // end at the last id, 36.
        Assert.Equal(MovieList(22), Say("dranotro", "!list -4"));
        Assert.Equal(MovieList(26), Say("dranotro", "!list 99"));
        Assert.Equal(MovieList(22), Say("dranotro", "!list"));
    }

    [Fact]
    public void SerPlaysTheSeriesOrListsTenToAPage()
    {
        string firstPage = string.Concat(Enumerable.Range(0, 10).Select(id => "(Series: " + id + ") s" + id.ToString("00") + " - "));
        Assert.Equal(firstPage, Say("dranotro", "!ser"));
        Assert.Equal("(Series: 10) s10 - ", Say("dranotro", "!ser 99"));
        Assert.Equal(firstPage, Say("dranotro", "!ser"));
        Say("dranotro", "!ser 1");
        Assert.Equal("movies/s01/e1.mp4", player.videoPlayer.url);
        // While s01 plays, !ser 2 is answered with the page holding series 10, and the url stays
        // on s01.
        Assert.Equal("(Series: 10) s10 - ", Say("dranotro", "!ser 2"));
        Assert.Equal("movies/s01/e1.mp4", player.videoPlayer.url);
    }

    [Fact]
    public void OnlyTheOwnerSetsTheVolumeAndStops()
    {
        Say("viewer", "!vol 0.2");
        Say("dranotro", "!vol 1.5");
        Assert.Equal(1, player.videoPlayer.GetDirectAudioVolume(0));
        Say("dranotro", "!vol 0.5");
        Assert.Equal(0.5f, player.videoPlayer.GetDirectAudioVolume(0));
        Assert.Equal(0.5f, player.volumeSlider.value);
        player.Schedule(22, DateTime.Now.ToBinary());
        Say("viewer", "!sto");
        Assert.True(player.videoPlayer.isPlaying);
        Say("dranotro", "!sto");
        Assert.False(player.isStarted);
        Assert.False(player.videoPlayer.isPlaying);
    }

    [Fact]
    public void HelpCommandsAnswerWithTheHelpLine()
    {
        foreach (string text in new[] { "!help", "!command", "!join", "!play" })
        {
            Assert.StartsWith("<\"!play id\" to play a movie", Say("dranotro", text));
        }
    }

    [Fact]
    public void AViewersCommandHoldsOtherViewersForTenSecondsButNotTheOwner()
    {
        Assert.NotNull(Say("viewer1", "!help"));
        // Eight seconds keeps viewer2 inside the ten-second hold, and two more seconds pass it.
        Engine.Frame(8);
        Assert.Null(Say("viewer2", "!help"));
        Assert.NotNull(Say("dranotro", "!list"));
        Engine.Frame(2);
        Assert.NotNull(Say("viewer2", "!help"));
    }

    [Fact]
    public void AMovieJoinedWhereItStandsEndsAndFreesThePlayerInsteadOfTheSeries()
    {
        player.SeriesSchedule(1, DateTime.Now.ToBinary());
        player.Schedule(22, DateTime.Now.AddSeconds(-20).ToBinary());
        Engine.Frame(9);
        Assert.True(player.isStarted);
        Engine.Frame(2);
        Assert.False(player.isStarted);
    }

    [Fact]
    public void ASeriesPlaysItsEpisodesInOrderThenFreesThePlayer()
    {
        player.SeriesSchedule(1, DateTime.Now.ToBinary());
        // Each 30 s frame reaches the clip length: the first moves from e1 to e2, and the second
        // ends the series.
        Engine.Frame(30);
        Assert.Equal("movies/s01/e2.mp4", player.videoPlayer.url);
        Assert.True(player.isStarted);
        Engine.Frame(30);
        Assert.False(player.isStarted);
    }
}
