/*
 * Stand-in for the reporting API and its token server. It publishes an OpenID discovery document
 * under its own base URL, grants password-grant tokens to the client and user in its ClientId,
 * ClientSecret, UserName and Password settings, and keeps time-series rows in memory for the
 * holders of those tokens.
 */
using System.Globalization;
using System.Text;

namespace ReportingApi
{
	public static class ReportingApiApp
	{
		public static void Main(string[] args)
		{
			Build(args).Run();
		}

		public static WebApplication Build(string[] args)
		{
			var app = WebApplication.CreateBuilder(args).Build();
			var settings = app.Configuration;
			var userId = Guid.NewGuid();
			var tokens = new HashSet<string>();
			var rows = new Dictionary<Guid, Row>();

			app.Use(async (context, next) =>
			{
				var authorization = context.Request.Headers.Authorization.ToString();
				bool allowed;
				lock (tokens) allowed = !context.Request.Path.StartsWithSegments("/api") || tokens.Contains(authorization.Replace("Bearer ", ""));
				if (allowed) await next(); else context.Response.StatusCode = 401;
			});

			app.MapGet("/.well-known/openid-configuration", (HttpRequest request) =>
			{
				var issuer = $"{request.Scheme}://{request.Host}";
				return Results.Json(new { issuer, jwks_uri = issuer + "/.well-known/jwks", token_endpoint = issuer + "/connect/token", grant_types_supported = new[] { "password" } });
			});

			// The key set is always empty, unlike a real OpenID provider, which lists the public
			// keys that verify its signed tokens; the tokens here are random strings checked
			// against the in-memory set.
			app.MapGet("/.well-known/jwks", () => Results.Json(new { keys = Array.Empty<object>() }));

			app.MapPost("/connect/token", async (HttpRequest request) =>
			{
				var form = await request.ReadFormAsync();
				var basic = request.Headers.Authorization.ToString();
				var client = basic.StartsWith("Basic ") ? Encoding.UTF8.GetString(Convert.FromBase64String(basic[6..])).Split(':').Select(p => Uri.UnescapeDataString(p.Replace('+', ' '))) : [];
				if (string.Join(":", client) != $"{settings["ClientId"]}:{settings["ClientSecret"]}") return Results.Json(new { error = "invalid_client" }, statusCode: 401);
				if (form["grant_type"] != "password" || form["username"] != settings["UserName"] || form["password"] != settings["Password"]) return Results.Json(new { error = "invalid_grant" }, statusCode: 400);

				var token = Guid.NewGuid().ToString("N");
				lock (tokens) tokens.Add(token);
				// The token stays valid until the process stops, although expires_in says an hour;
				// a real token server stops accepting a token once it has expired.
				return Results.Json(new { access_token = token, token_type = "Bearer", expires_in = 3600 });
			});

			app.MapGet("/api/app/time-series/by-time-series-id", (Guid timeSeriesDescriptionId, string startTime, string endTime, int maxResultCount) =>
			{
				if (maxResultCount < 1) return Results.Json(new { error = new { message = "MaxResultCount must be 1 or more" } }, statusCode: 400);

				var styles = DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal;
				var from = DateTime.Parse(startTime, CultureInfo.InvariantCulture, styles);
				var to = DateTime.Parse(endTime, CultureInfo.InvariantCulture, styles);
				lock (rows)
				{
					var matching = rows.Values.Where(r => r.TimeSeriesDescriptionId == timeSeriesDescriptionId && r.Time >= from && r.Time <= to).OrderBy(r => r.Time).ToList();
					return Results.Json(new { items = matching.Take(maxResultCount), totalCount = matching.Count });
				}
			});

			app.MapPost("/api/app/time-series", (PointIn point) => Insert([point]));
			app.MapPost("/api/app/time-series/batch", (PointIn[] points) => Insert(points));
			app.MapPut("/api/app/time-series", (PointIn point) => Update([point]));
			app.MapPut("/api/app/time-series/batch", (PointIn[] points) => Update(points));

			IResult Insert(PointIn[] points)
			{
				lock (rows)
				{
					foreach (var p in points)
					{
						var row = new Row(Guid.NewGuid(), p.TimeSeriesDescriptionId, p.Time, p.Period, p.Value, DateTime.UtcNow, userId);
						rows[row.Id] = row;
					}
				}

				return Results.Ok();
			}

			IResult Update(PointIn[] points)
			{
				lock (rows)
				{
					var unknown = points.FirstOrDefault(p => !rows.ContainsKey(p.Id));
					if (unknown != null) return Results.Json(new { error = new { message = $"No time-series row {unknown.Id}" } }, statusCode: 404);

					foreach (var p in points) rows[p.Id] = rows[p.Id] with { Time = p.Time, Value = p.Value, Period = p.Period };
				}

				return Results.Ok();
			}

			return app;
		}
	}

	public record PointIn(Guid Id, Guid TimeSeriesDescriptionId, DateTime Time, int Period, double Value);

	public record Row(Guid Id, Guid TimeSeriesDescriptionId, DateTime Time, int Period, double Value, DateTime CreationTime, Guid CreatorId);
}
