/*
 * Connects to Twitch chat over IRC and turns chat messages into commands for a TVPlayer. Start
 * subscribes six handlers to the command delegate and starts WaitReadStream, which reads
 * credentials, opens the socket, logs in and starts ReadStream. ReadStream handles one line per
 * frame through ProcessLine, which answers PINGs and passes qualifying chat messages to every
 * handler at once. Each handler checks for its own keyword, and several of them clear canCommand,
 * a shared cooldown that Update reopens after ten seconds. Reconnect watches the client and reruns
 * the connect sequence once it drops.
 */
using System;
using System.Collections;
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;
using UnityEngine;

public class TwitchStream : MonoBehaviour
{

    public TcpClient client;
    public StreamReader reader;
    public StreamWriter writer;
    public TVPlayer player;

    private bool connected;

    /// <summary>
    /// Multicast delegate: each call runs all subscribed handlers in subscription order, and each
    /// handler ignores messages without its keyword.
    /// </summary>
    public Command command;
    public delegate void Command(string user, string message);
    /// <summary>
    /// Seconds counted by Update since canCommand was cleared; it is reset to 0 when the cooldown
    /// ends.
    /// </summary>
    public float commandTime;
    public bool canCommand;

    /// <summary>
    /// Page number used by PlayEpisode's series listing; page p starts at series index p * 10.
    /// </summary>
    private int seriesListIndex;

    private void Start()
    {
        command += PlayMovie;
        command += ListMovie;
        command += ListCommands;
        command += ChangeVolume;
        command += StopVideo;
        command += PlayEpisode;

        commandTime = 0;
        canCommand = true;
        connected = false;
        seriesListIndex = 0;
        // Only the connect sequence is started here; the writer stays null until it runs, so no
        // handler can reply before then.
        StartCoroutine(WaitReadStream());
    }

    private void PlayMovie(string user, string message)
    {
        if (message.Contains("!play"))
        {
            if (!player.isStarted)
            {
                // The first word that parses to a valid, non-series movie index is scheduled, so
                // "!play 3 7" plays movie 3 only.
                string[] words = message.Split(' ');
                foreach (string word in words)
                {
                    if (Int32.TryParse(word, out int num))
                    {
                        if (num >= 0 && num < player.movies.Count)
                        {
                            if (player.MovieInSeries(num) == false)
                            {
                                canCommand = false;
                                // Scheduling starts the cooldown, so other viewers' commands are
                                // dropped for about ten seconds.
                                player.Schedule(num, DateTime.Now.ToBinary());
                                return;
                            }
                        }
                    }
                }
            }
        }

    }

    private void PlayEpisode(string user, string message)
    {
        // Contains matches any message holding "!ser", so "!series 2" and "!ser 2" both land here.
        if (message.Contains("!ser"))
        {
            if (!player.isStarted)
            {
                string[] words = message.Split(' ');
                foreach (string word in words)
                {
                    if (Int32.TryParse(word, out int num))
                    {
                        if (num >= 0 && num < player.series.Count)
                        {
                            canCommand = false;
                            player.SeriesSchedule(num, DateTime.Now.ToBinary());
                            return;
                        }
                    }
                }
                // Reached when no word names a valid series, so the request falls back to showing
                // the next page of series names.
                canCommand = false;
                string response = "";
                int index = 0;
                for (int i = seriesListIndex * 10; i < player.series.Count && index < 10; index++, i++)
                {
                    response += "(Series: " + i + ") " + player.series[i].seriesName + " - ";
                }
                // Decides whether another page follows. With 25 series: page 0 shows 10 items (10
                // + 10 < 35, go to page 1), page 1 shows 10 (10 + 20 < 35, go to page 2), page 2
                // shows 5 (5 + 30 is not below 35), so the index wraps to 0.
                if ((index + (seriesListIndex + 1) * 10) < player.series.Count + 10)
                {
                    seriesListIndex++;
                }
                else
                {
                    seriesListIndex = 0;
                }
                writer.WriteLine("PRIVMSG #dranotro :" + response);
                writer.Flush();
            }
            else
            {
                // While a video is playing no episode is scheduled; the request only shows the
                // next page of series names.
                int index = 0;
                canCommand = false;
                string response = "";
                for (int i = seriesListIndex * 10; i < player.series.Count && index < 10; index++, i++)
                {
                    response += "(Series: " + i + ") " + player.series[i].seriesName + " - ";
                }
                if ((index + (seriesListIndex + 1) * 10) < player.series.Count + 10)
                {
                    seriesListIndex++;
                }
                else
                {
                    seriesListIndex = 0;
                }
                writer.WriteLine("PRIVMSG #dranotro :" + response);
                writer.Flush();
            }
        }
    }

    private void ListMovie(string user, string message)
    {
        if (message.Contains("!list"))
        {
            string[] words = message.Split(' ');
            bool negative = false;
            bool tooBig = false;
            int responseLengthCount = 0;
            foreach (string word in words)
            {
                if (Int32.TryParse(word, out int num))
                {
                    canCommand = false;
                    string response = "";
                    // Collects up to eleven entries, since the count check allows 0 through 10,
                    // starting at num and skipping movies that belong to a series.
                    for (int i = num; i < player.movies.Count && (responseLengthCount <= 10 && i >= 0); i++)
                    {
                        if (player.MovieInSeries(i) == false)
                        {
                            response += "(ID: " + i + ") " + player.movies[i].movieName + " - ";
                            responseLengthCount++;
                        }

                    }
                    // Only an in-range start index sends its listing and returns; an out-of-range
                    // number just sets a flag, and later numeric words are still checked.
                    if (num >= 0 && num < player.movies.Count)
                    {
                        writer.WriteLine("PRIVMSG #dranotro :" + response);
                        writer.Flush();
                        return;
                    }
                    else
                    {
                        if (num < 0)
                        {
                            negative = true;
                        }
                        // A start index past the last standalone movie yields no entries, so it is
                        // treated like one beyond the list.
                        if (num >= player.movies.Count || responseLengthCount == 0)
                        {
                            tooBig = true;
                        }
                    }

                }
            }
            string response2 = "";
            if (negative)
            {
                for (int i = 0; i < player.movies.Count && (responseLengthCount <= 10 && i >= 0); i++)
                {
                    if (player.MovieInSeries(i) == false)
                    {
                        response2 += "(ID: " + i + ") " + player.movies[i].movieName + " - ";
                        responseLengthCount++;
                    }
                }
                if (0 < player.movies.Count && responseLengthCount > 0)
                {
                    writer.WriteLine("PRIVMSG #dranotro :" + response2);
                    writer.Flush();
                    return;
                }
            }
            else if (tooBig)
            {
                // Starts eleven entries before the end, clamped to 0, so a too-large request shows
                // the tail of the list.
                int startIndex = player.movies.Count - 11;
                if (startIndex < 0)
                {
                    startIndex = 0;
                }
                for (int i = startIndex; i < player.movies.Count && responseLengthCount <= 10 + startIndex; i++)
                {
                    if (player.MovieInSeries(i) == false)
                    {
                        response2 += "(ID: " + i + ") " + player.movies[i].movieName + " - ";
                        responseLengthCount++;
                    }
                }
                if (0 < player.movies.Count && responseLengthCount > 0)
                {
                    writer.WriteLine("PRIVMSG #dranotro :" + response2);
                    writer.Flush();
                    return;
                }
            }
            // Fallback listing from index 0, used when no number was given or a flagged branch
            // produced nothing to send.
            for (int i = 0; i < player.movies.Count && (responseLengthCount <= 10 && i >= 0); i++)
            {
                if (player.MovieInSeries(i) == false)
                {
                    response2 += "(ID: " + i + ") " + player.movies[i].movieName + " - ";
                    responseLengthCount++;
                }
            }
            if (0 < player.movies.Count && responseLengthCount > 0)
            {
                writer.WriteLine("PRIVMSG #dranotro :" + response2);
                writer.Flush();
                return;
            }
        }
    }

    private void ChangeVolume(string user, string message)
    {
        // Volume and stop are limited to the one hard-coded account name, which ProcessLine also
        // exempts from the cooldown.
        if (user == "dranotro" && message.Contains("!vol"))
        {
            string[] words = message.Split(' ');
            foreach (string word in words)
            {
                if (float.TryParse(word, out float num))
                {
                    if (num >= 0 && num <= 1)
                    {
                        player.SetVolume(num);
                        // The slider is set as well so the on-screen control shows the volume
                        // chosen from chat.
                        player.volumeSlider.value = num;
                        return;
                    }
                }
            }
        }

    }
    private void StopVideo(string user, string message)
    {
        if (user == "dranotro" && message.Contains("!sto"))
        {
            if (player.isStarted)
            {
                // isStarted is cleared before stopping so that "!play" and "!ser" accept a new
                // request afterwards.
                player.isStarted = false;
                player.videoPlayer.Stop();
            }
        }
    }

    private void ListCommands(string user, string message)
    {
        // An exact "!play" without an id also shows help, since PlayMovie ignores it. The reply
        // starts with "<", which ProcessLine skips if it is read back as a chat message.
        if (message.Contains("!command") || message.Contains("!help") || message == "!play" || message.Contains("!join"))
        {
            canCommand = false;
            string response = "<\"!play id\" to play a movie example: !play 24> <\"!list id\" list 10 movies starting at id example: !list 10> <\"!series id\" play series episode example: !series 1>";
            writer.WriteLine("PRIVMSG #dranotro :" + response);
            writer.Flush();
        }
    }

    IEnumerator Announce()
    {

        // Waits about as long as the connect sequence, so the announcement only goes out once the
        // client is connected.
        yield return new WaitForSeconds(5f);
        if (client != null && client.Connected)
        {
            string response = "TV Station Connected to Twitch";
            writer.WriteLine("PRIVMSG #dranotro :" + response);
            writer.Flush();
        }
    }

    IEnumerator WaitReadStream()
    {
        yield return new WaitForSeconds(5f);
        // Reconnect and Announce start before the connection attempt, so if reading the file or
        // connecting throws and ends this coroutine, Reconnect still retries five seconds later.
        StartCoroutine(Reconnect());
        StartCoroutine(Announce());
        // Credential fields split on '@': index 0 is the nickname, 1 the user name, 2 the channel
        // to join and 3 the OAuth token.
        string[] lines = File.ReadAllText("auth.txt").Split('@');
        client = new TcpClient("irc.twitch.tv", 6667);
        reader = new StreamReader(client.GetStream());
        writer = new StreamWriter(client.GetStream());
        writer.WriteLine("PASS oauth:" + lines[3]);
        writer.WriteLine("NICK " + lines[0]);
        writer.WriteLine("USER " + lines[1] + " 8 *:" + lines[1]);
        writer.WriteLine("JOIN #" + lines[2]);
        writer.Flush();
        StartCoroutine(ReadStream());
    }

    IEnumerator ReadStream()
    {
        // StreamReader.Peek waits for data on this runtime, so the next line is read in the background.
        Task<string> nextLine = reader.ReadLineAsync();
        while (client.Connected)
        {
            // Marks the session live so Update starts counting down the cooldown.
            connected = true;
            // A line is handled only once it has arrived, and at most one line is handled per frame.
            if (nextLine.IsCompleted)
            {
                string inp = nextLine.Result;
                if (inp == null)
                {
                    // The server closed the connection. Closing the client lets Reconnect see the drop.
                    client.Close();
                    yield break;
                }
                // The next read starts before the line is handled, so one read is always pending
                // while the loop runs.
                nextLine = reader.ReadLineAsync();
                ProcessLine(inp);
            }
            yield return null;
        }
    }


    private void ProcessLine(string line)
    {
        if (line.StartsWith("PING"))
        {
            // The PONG echoes the server's token; without it the server would drop the connection.
            writer.WriteLine(line.Replace("PING", "PONG"));
            writer.Flush();
            return;
        }
        if (line.Contains("PRIVMSG"))
        {
            string user = line.Substring(line.IndexOf("!") + 1, line.IndexOf("@") - (line.IndexOf("!") + 1));
            if (canCommand || user == "dranotro")
            {
                // Takes everything after the first ':' past the leading one, so the example above
                // gives "!play 3"; lowercasing lets "!PLAY" match too.
                string message = line.Substring(line.IndexOf(":", 1) + 1, line.Length - (line.IndexOf(":", 1) + 1));
                message = message.ToLower();
                if (!message.StartsWith("<"))
                {
                    command(user, message);
                }
            }
        }
    }

    void OnDestroy()
    {
        command -= PlayMovie;
        command -= ListMovie;
        command -= ListCommands;
        command -= ChangeVolume;
        command -= StopVideo;
        command -= PlayEpisode;

        // Closing the socket ends ReadStream's loop, and the null check covers a destroy before
        // any connection was made.
        client?.Close();
    }

    IEnumerator Reconnect()
    {
        // The initial wait gives WaitReadStream time to create the client before it is first
        // checked.
        yield return new WaitForSeconds(5f);
        // The connection is checked every 5 seconds, so one that failed or dropped is made again.
        while (client != null && client.Connected)
        {
            yield return new WaitForSeconds(5f);
        }
        // WaitReadStream starts a new Reconnect, so one watchdog is always running.
        StartCoroutine(WaitReadStream());
    }

    void Update()
    {
        // The cooldown only advances while a session is live, so it does not expire while
        // disconnected.
        if (!canCommand && client.Connected && connected)
        {
            commandTime += Time.deltaTime;
            if (commandTime > 10.0f)
            {
                canCommand = true;
                commandTime = 0;
            }
        }
    }

}
