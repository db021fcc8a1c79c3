// Stand-in for the account server, which cannot be had: a console program on 127.0.0.1 that
// keeps accounts with user numbers in memory, "sends" 4-digit codes by printing them (in place
// of the SMS and e-mail gateways) and serves component files from a folder.
//   Server --port N [--files DIR] [--version V] [--min V] [--account name:password ...]
// Each request and reply is one frame: a 4-byte length, then the bytes. Requests are split by
// the same StringTable pieces that the pages join.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using static Resources.StringTable;

class Account
{
    public long Number;
    public string Name;
    public string Password;
}

static class Program
{
    static readonly List<Account> accounts = new List<Account>();
    static readonly Dictionary<string, string> codes = new Dictionary<string, string>();
    static string files;
    static int version;
    static int minimum;

    static void Main(string[] args)
    {
        int port = 8620;
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            string value = args[i + 1];
            switch (args[i])
            {
                case "--port": port = int.Parse(value); break;
                case "--files": files = value; break;
                case "--version": version = int.Parse(value); break;
                case "--min": minimum = int.Parse(value); break;
                case "--account": Add(value.Split(':')[0], value.Split(':')[1]); break;
            }
        }
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine("listening on 127.0.0.1:" + port);
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            Task.Run(() => Serve(client));
        }
    }

    static void Serve(TcpClient client)
    {
        using (client)
        using (NetworkStream stream = client.GetStream())
        {
            try
            {
                while (true)
                {
                    byte[] length = new byte[4];
                    stream.ReadExactly(length);
                    byte[] request = new byte[BitConverter.ToInt32(length)];
                    stream.ReadExactly(request);
                    byte[] reply;
                    lock (accounts)
                    {
                        reply = Answer(Encoding.UTF8.GetString(request));
                    }
                    stream.Write(BitConverter.GetBytes(reply.Length));
                    stream.Write(reply);
                }
            }
            catch (EndOfStreamException) { }
            catch (IOException) { }
        }
    }

    static byte[] Answer(string request)
    {
        string[] lines = request.Split('\n');
        switch (lines[0])
        {
            case "login": return Text(Login(lines[1], lines[2], int.TryParse(lines[3], out int installed) ? installed : 0));
            case "version": return Text(version.ToString());
            case "list": return Text(files == null ? "" : string.Join("\n", Directory.GetFiles(files).Select(Path.GetFileName)));
            case "file": return File.ReadAllBytes(Path.Combine(files, Path.GetFileName(lines[1])));
        }
        if (request.StartsWith(GetString148()))
        {
            string name = request.Substring(GetString148().Length);
            return Text(accounts.Count(a => a.Name == name).ToString());
        }
        foreach (string prefix in new[] { GetString170(), GetString143(), GetString144() })
        {
            if (request.StartsWith(prefix))
            {
                return Text(SendCode(request.Substring(prefix.Length)));
            }
        }
        if (request.StartsWith(GetString134()))
        {
            string[] parts = Split(request, GetString134(), GetString135(), GetString136(), GetString137());
            return Text(Register(parts[1], parts[3], parts[1], parts[2]));
        }
        if (request.StartsWith(GetString158()))
        {
            string[] parts = Split(request, GetString158(), GetString159(), GetString160(), GetString136(), GetString161());
            string result = Register(parts[0], parts[1], parts[2], parts[3]);
            return Text(result == GetString138() ? GetString162() + "=" + result : GetString162() + "=fail&" + GetString166() + "=" + result);
        }
        return Text("unknown request");
    }

    // The values between the markers, which stand in the request in this order.
    static string[] Split(string request, params string[] markers)
    {
        var values = new string[markers.Length];
        int start = 0;
        for (int i = 0; i < markers.Length; i++)
        {
            int at = request.IndexOf(markers[i], start) + markers[i].Length;
            int end = i + 1 < markers.Length ? request.IndexOf(markers[i + 1], at) : request.Length;
            values[i] = request.Substring(at, end - at);
            start = end;
        }
        return values;
    }

    static string Login(string name, string password, int installed)
    {
        if (installed < minimum) return GetString175();
        Account account = accounts.FirstOrDefault(a => a.Name == name && a.Password == password);
        return account == null ? "wrong user name or password" : account.Number.ToString();
    }

    static string SendCode(string target)
    {
        if (accounts.Any(a => a.Name == target)) return "account already registered";
        codes[target] = Random.Shared.Next(1000, 10000).ToString();
        Console.WriteLine("code " + codes[target] + " sent to " + target);
        return GetString138();
    }

    // Registers name with the password when the code was sent to target.
    static string Register(string name, string password, string target, string code)
    {
        if (!codes.TryGetValue(target, out string sent) || sent != code) return "wrong code";
        if (accounts.Any(a => a.Name == name)) return "name already taken";
        codes.Remove(target);
        Add(name, password);
        Console.WriteLine("registered " + name);
        return GetString138();
    }

    static void Add(string name, string password)
    {
        accounts.Add(new Account { Number = accounts.Count + 1, Name = name, Password = password });
    }

    static byte[] Text(string text) => Encoding.UTF8.GetBytes(text);
}
