// Stand-in for the game's server (not rebuilt here): in memory on 127.0.0.1:3000, with GameLogic's routes and
// socket messages. Served by .NET's HttpListener, as WebSocketSharp-netstandard 1.0.1 loses a session when a
// message comes while it opens (it calls Delegate.BeginInvoke, which .NET does not support).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace GameServer {

  public class Program {

    class User {
      public string Id, Name, Mail, Password, Token;
      public List<User> Requests = new List<User>(), Friends = new List<User>();
      public JsonObject Game;
      public WebSocket Socket;
    }

    class Failure : Exception {
      public int Status;
      public Failure(int status, string reason) : base(reason) { Status = status; }
    }

    static readonly List<User> users = new List<User>();
    static int games;

    public static void Main() {
      Start();
      Console.WriteLine("Server stand-in listening on http://127.0.0.1:3000");
      Thread.Sleep(Timeout.Infinite);
    }

    // Stopping the listener drops its sockets.
    public static HttpListener Start() {
      HttpListener listener = new HttpListener();
      listener.Prefixes.Add("http://127.0.0.1:3000/");
      listener.Start();
      Task.Run(async () => {
        while(listener.IsListening) {
          HttpListenerContext context = await listener.GetContextAsync();
          _ = Task.Run(() => context.Request.IsWebSocketRequest ? Serve(context) : Task.Run(() => Handle(context)));
        }
      });
      return listener;
    }

    static void Handle(HttpListenerContext context) {
      string text;
      try {
        string body = new StreamReader(context.Request.InputStream).ReadToEnd();
        JsonObject answer = Route(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath, body.Length > 0 ? JsonNode.Parse(body) : null, context.Request.Headers["X-Authorization"]);
        answer["code"] = "ok";
        text = answer.ToJsonString();
      } catch(Failure failure) {
        context.Response.StatusCode = failure.Status;
        text = failure.Message;
      }
      byte[] bytes = Encoding.UTF8.GetBytes(text);
      context.Response.ContentLength64 = bytes.Length;
      context.Response.OutputStream.Write(bytes, 0, bytes.Length);
      context.Response.Close();
    }

    static JsonObject Route(string route, JsonNode body, string token) {
      string[] parts = route.Split('/');
      string path = string.Join("/", parts.Take(3)), argument = parts.Length > 3 ? Uri.UnescapeDataString(parts[3]) : null;
      lock(users) {
        if(path == "POST /user/create") {
          if(users.Any(u => u.Name == (string)body["name"] || u.Mail == (string)body["mail"])) throw new Failure(409, "Name or mail already taken");
          users.Add(new User { Id = (users.Count + 1).ToString(), Name = (string)body["name"], Mail = (string)body["mail"], Password = (string)body["password"] });
          return new JsonObject();
        }
        if(path == "POST /user/login") {
          User found = users.Find(u => u.Mail == (string)body["mail"] && u.Password == (string)body["password"]) ?? throw new Failure(401, "Wrong mail or password");
          found.Token = Guid.NewGuid().ToString("N");
          return new JsonObject { ["_id"] = found.Id, ["name"] = found.Name, ["token"] = found.Token, ["invites"] = List(found.Requests) };
        }
        User user = users.Find(u => token != null && u.Token == token) ?? throw new Failure(401, "Not signed in");
        switch(path) {
          case "GET /user/invite":
            User friend = users.Find(u => u.Name == argument || u.Mail == argument) ?? throw new Failure(404, "No such user");
            if(!friend.Requests.Contains(user)) friend.Requests.Add(user);
            return new JsonObject();
          case "GET /user/invites":
            return new JsonObject { ["invites"] = List(user.Requests) };
          case "POST /user/addfriend":
            User requester = user.Requests.Find(u => u.Id == argument) ?? throw new Failure(404, "No such request");
            user.Requests.Remove(requester);
            user.Friends.Add(requester);
            requester.Friends.Add(user);
            return new JsonObject();
          case "GET /user/friends":
            return new JsonObject { ["friends"] = List(user.Friends) };
          case "POST /game/create":
            if(user.Game != null) throw new Failure(409, "Already in a game");
            JsonObject created = new JsonObject { ["_id"] = (++games).ToString(), ["name"] = body["name"]?.DeepClone(), ["createdAt"] = DateTime.UtcNow.ToString("o"),
              ["createdBy"] = user.Id, ["maxPlayers"] = body["maxPlayers"]?.DeepClone(), ["parameters"] = body["parameters"]?.DeepClone() };
            Join(user, created);
            Console.WriteLine("game " + games + " created by " + user.Name);
            return (JsonObject)created.DeepClone();
          case "POST /game/join":
            JsonObject game = users.Select(u => u.Game).FirstOrDefault(g => g != null && (string)g["_id"] == argument) ?? throw new Failure(404, "No such game");
            if(user.Game != null) throw new Failure(409, "Already in a game");
            Join(user, game);
            return new JsonObject { ["game"] = game.DeepClone() };
          case "GET /game/leave":
            Leave(user);
            return new JsonObject();
        }
        throw new Failure(404, "No such route");
      }
    }

    static JsonArray List(IEnumerable<User> list) {
      return new JsonArray(list.Select(u => (JsonNode)new JsonObject { ["_id"] = u.Id, ["name"] = u.Name }).ToArray());
    }

    static void Join(User user, JsonObject game) {
      user.Game = game;
      game["players"] = List(users.Where(u => u.Game == game));
    }

    static void Leave(User user) {
      JsonObject game = user.Game;
      user.Game = null;
      if(game != null) game["players"] = List(users.Where(u => u.Game == game));
    }

    // The first message authorizes; later ones with "scope": "broadcast" go to the game's other players.
    static async Task Serve(HttpListenerContext context) {
      WebSocket socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
      User user = null;
      try {
        for(string data = await Receive(socket); data != null; data = await Receive(socket)) {
          JsonNode message = JsonNode.Parse(data);
          lock(users) {
            if(user == null) {
              user = users.Find(u => u.Token != null && u.Token == (string)message["authorization"]);
              if(user == null) continue;
              user.Socket = socket;
              ToOthers(user, "{\"type\":\"system\",\"key\":\"joined\"}");
              // GameLogic authorizes in its OnOpen: an answer before OnOpen returns meets the same fault.
              Task.Delay(100).ContinueWith(t => { lock(users) Send(socket, "{\"type\":\"notice\",\"key\":\"welcome\"}"); });
            } else if((string)message["scope"] == "broadcast") {
              ToOthers(user, data);
            }
          }
        }
        await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
      } catch(WebSocketException) {
      }
      lock(users) {
        if(user == null || user.Socket != socket) return;
        ToOthers(user, "{\"type\":\"system\",\"key\":\"disconnected\"}");
        Leave(user);
        user.Socket = null;
      }
    }

    // Null when the other side closes.
    static async Task<string> Receive(WebSocket socket) {
      MemoryStream message = new MemoryStream();
      byte[] buffer = new byte[4096];
      WebSocketReceiveResult received;
      do {
        received = await socket.ReceiveAsync(buffer, CancellationToken.None);
        message.Write(buffer, 0, received.Count);
      } while(!received.EndOfMessage);
      return received.MessageType == WebSocketMessageType.Close ? null : Encoding.UTF8.GetString(message.ToArray());
    }

    static void ToOthers(User user, string data) {
      foreach(User other in users.Where(u => u != user && u.Game != null && u.Game == user.Game && u.Socket != null)) Send(other.Socket, data);
    }

    // Under the lock, so that no two sends to a socket overlap; a socket that is gone is passed over.
    static void Send(WebSocket socket, string data) {
      try {
        socket.SendAsync(Encoding.UTF8.GetBytes(data), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
      } catch(AggregateException) {
      }
    }
  }
}
