// Replacement for the HTTP client library that the game's scripts use, written from its callers in
// GameLogic.cs: a real request through HttpClient, sent in the background.
using System;
using System.Collections;
using System.Net.Http;
using System.Threading.Tasks;

namespace HTTP {

  public class Request {
    static readonly HttpClient client = new HttpClient();
    public Response response;
    readonly HttpRequestMessage message;

    public Request(string method, string url) : this(method, url, null) {
    }

    public Request(string method, string url, Hashtable data) {
      message = new HttpRequestMessage(new HttpMethod(method.ToUpperInvariant()), url);
      if(data != null) message.Content = new StringContent(JSON.JsonEncode(data));
    }

    public void SetHeader(string name, string value) {
      if(!message.Headers.TryAddWithoutValidation(name, value) && message.Content != null) {
        message.Content.Headers.Remove(name);
        message.Content.Headers.TryAddWithoutValidation(name, value);
      }
    }

    // When the request ends, response is set (it stays null where no answer came) and the callback called.
    public void Send(Action<Request> callback) {
      Task.Run(async () => {
        try {
          HttpResponseMessage answer = await client.SendAsync(message);
          response = new Response { status = (int)answer.StatusCode, Text = await answer.Content.ReadAsStringAsync() };
        } catch(Exception e) when (e is HttpRequestException || e is TaskCanceledException) {
        }
        callback(this);
      });
    }
  }

  public class Response {
    public int status;
    public string Text;
  }
}
