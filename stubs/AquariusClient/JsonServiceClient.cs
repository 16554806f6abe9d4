/*
 * Stand-in for the Aquarius client SDK: the ServiceStack client pieces that ServiceStack.Text
 * lacks. A request names its response type through IReturn<T>, ToGetUrl() turns it into its
 * relative URL ("/" and its type name less "ServiceRequest") with its values as a query string,
 * and JsonServiceClient sends it over HTTP with JSON bodies.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text;

namespace ServiceStack
{
	public interface IReturn<T>
	{
	}

	public class JsonServiceClient : IDisposable
	{
		private readonly HttpClient client = new HttpClient();

		internal string BaseUrl { get; }

		public JsonServiceClient(string baseUrl, string? sessionToken = null, string? methodOverride = null)
		{
			BaseUrl = baseUrl;
			client.BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/");
			if (sessionToken != null) client.DefaultRequestHeaders.Add("X-Authentication-Token", sessionToken);
			if (methodOverride != null) client.DefaultRequestHeaders.Add("X-Http-Method-Override", methodOverride);
		}

		public T Get<T>(IReturn<T> request)
		{
			return Send<T>(HttpMethod.Get.Method, request.ToGetUrl(), null);
		}

		public T Send<T>(string httpMethod, string url, object? request)
		{
			var message = new HttpRequestMessage(new HttpMethod(httpMethod), url.TrimStart('/'));
			if (request != null) message.Content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");

			using var response = client.Send(message);
			var body = new StreamReader(response.Content.ReadAsStream()).ReadToEnd();
			if (!response.IsSuccessStatusCode) throw new HttpRequestException($"{(int)response.StatusCode} {response.ReasonPhrase}: {body}", null, response.StatusCode);

			return JsonConvert.DeserializeObject<T>(body)!;
		}

		public void Dispose()
		{
			client.Dispose();
		}
	}

	public static class UrlExtensions
	{
		public static string ToGetUrl(this object request)
		{
			var query = JObject.FromObject(request).Properties()
				.Where(p => p.Value.Type != JTokenType.Null)
				.Select(p => p.Name + "=" + Uri.EscapeDataString(JsonConvert.SerializeObject(p.Value).Trim('"')));

			return "/" + request.GetType().Name.Replace("ServiceRequest", "") + "?" + string.Join("&", query);
		}
	}
}
