// Stand-in for Twitch chat, which can't be reached here: a small IRC server on 127.0.0.1:6667. It takes a login as
// Twitch does (PASS oauth:..., NICK and JOIN; USER is ignored), relays each PRIVMSG to the other clients in its
// channel, and sends PING at an interval. Each line typed at its console, "nick text", is posted to #dranotro by nick.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

public class ChatServer
{
    // Every line that the clients sent, in order.
    public readonly List<string> received = new List<string>();
    private readonly List<Client> clients = new List<Client>();
    private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 6667);
    private readonly Timer pinger;

    private class Client
    {
        public TcpClient tcp;
        public StreamWriter writer;
        public string nick;
        public string channel;
    }

    public ChatServer(TimeSpan pingInterval)
    {
        listener.Start();
        new Thread(Accept) { IsBackground = true }.Start();
        pinger = new Timer(_ => Ping(), null, pingInterval, pingInterval);
    }

    public static void Main(string[] args)
    {
        // Twitch pings about every five minutes; the first argument sets the interval in seconds.
        ChatServer server = new ChatServer(TimeSpan.FromSeconds(args.Length > 0 ? double.Parse(args[0]) : 300));
        Console.WriteLine("Twitch chat stand-in on 127.0.0.1:6667. Type \"nick text\" to chat in #dranotro.");
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            string[] words = line.Split(' ', 2);
            if (words.Length == 2)
            {
                server.Post(words[0], words[1]);
            }
        }
    }

    public void Post(string nick, string text)
    {
        Relay(null, nick, "#dranotro", text);
    }

    public void Ping()
    {
        lock (clients)
        {
            foreach (Client client in clients)
            {
                Send(client, "PING :tmi.twitch.tv");
            }
        }
    }

    // Drops every connection, as a server that goes away does.
    public void Drop()
    {
        lock (clients)
        {
            foreach (Client client in clients)
            {
                client.tcp.Client.Shutdown(SocketShutdown.Both);
            }
        }
    }

    private void Accept()
    {
        while (true)
        {
            TcpClient tcp = listener.AcceptTcpClient();
            new Thread(() => Serve(tcp)) { IsBackground = true }.Start();
        }
    }

    private void Serve(TcpClient tcp)
    {
        StreamReader reader = new StreamReader(tcp.GetStream());
        Client client = new Client { tcp = tcp, writer = new StreamWriter(tcp.GetStream()) { NewLine = "\r\n", AutoFlush = true } };
        lock (clients)
        {
            clients.Add(client);
        }
        try
        {
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                lock (received)
                {
                    received.Add(line);
                }
                string[] words = line.Split(' ', 3);
                if (words[0] == "NICK")
                {
                    client.nick = words[1];
                    Send(client, ":tmi.twitch.tv 001 " + client.nick + " :Welcome, GLHF!");
                }
                else if (words[0] == "JOIN")
                {
                    client.channel = words[1];
                    Send(client, Prefix(client.nick) + " JOIN " + client.channel);
                }
                else if (words[0] == "PRIVMSG")
                {
                    Relay(client, client.nick, words[1], words[2].Substring(1));
                }
                else if (words[0] == "PONG")
                {
                    Console.WriteLine(client.nick + ": " + line);
                }
            }
        }
        catch (IOException)
        {
            // The client dropped the connection.
        }
        finally
        {
            lock (clients)
            {
                clients.Remove(client);
            }
            tcp.Close();
        }
    }

    private void Relay(Client sender, string nick, string channel, string text)
    {
        string line = Prefix(nick) + " PRIVMSG " + channel + " :" + text;
        Console.WriteLine(line);
        lock (clients)
        {
            foreach (Client client in clients)
            {
                if (client != sender && client.channel == channel)
                {
                    Send(client, line);
                }
            }
        }
    }

    private void Send(Client client, string line)
    {
        lock (clients)
        {
            try
            {
                client.writer.WriteLine(line);
            }
            catch (IOException)
            {
                // The client is gone; its own thread removes it.
            }
        }
    }

    private static string Prefix(string nick)
    {
        return ":" + nick + "!" + nick + "@" + nick + ".tmi.twitch.tv";
    }
}
