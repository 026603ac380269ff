// Stands in for a PowerSchool server: answers the OAuth token request and the ws/v1 district,
// school, student, staff and student extension requests from a JSON data file, read anew at each
// request.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PowerSchoolServer
{
	public class Server : IDisposable
	{
		private readonly int _port;
		private readonly string _dataFile;
		private HttpListener _listener;
		private Thread _thread;

		public Server(int port, string dataFile)
		{
			_port = port;
			_dataFile = dataFile;
		}

		public void Start()
		{
			_listener = new HttpListener();
			_listener.Prefixes.Add("http://127.0.0.1:" + _port + "/");
			_listener.Start();
			_thread = new Thread(Loop) { IsBackground = true };
			_thread.Start();
		}

		public void Stop()
		{
			if (_listener != null)
			{
				_listener.Close();
				_listener = null;
			}
		}

		public void Dispose()
		{
			Stop();
		}

		private void Loop()
		{
			HttpListener listener = _listener;
			while (true)
			{
				HttpListenerContext context;
				try
				{
					context = listener.GetContext();
				}
				catch (Exception)
				{
					return; // the listener was stopped
				}
				ThreadPool.QueueUserWorkItem(_ => Handle(context));
			}
		}

		private void Handle(HttpListenerContext context)
		{
			int status = 200;
			JToken body;
			try
			{
				body = Answer(context.Request, ref status);
			}
			catch (Exception e)
			{
				status = 500;
				body = new JObject { ["error"] = e.Message };
			}
			byte[] bytes = Encoding.UTF8.GetBytes(body == null ? "" : body.ToString(Formatting.None));
			context.Response.StatusCode = status;
			context.Response.ContentType = "application/json";
			context.Response.ContentLength64 = bytes.Length;
			context.Response.OutputStream.Write(bytes, 0, bytes.Length);
			context.Response.Close();
		}

		private JToken Answer(HttpListenerRequest request, ref int status)
		{
			JObject data = JObject.Parse(File.ReadAllText(_dataFile));
			string path = request.Url.AbsolutePath.Trim('/');
			Dictionary<string, string> query = ParseQuery(request.Url.Query);
			string auth = request.Headers["Authorization"] ?? "";

			// The request body is never read, so grant_type and any other form fields are ignored.
			// Only the Basic client credentials are compared, whereas an OAuth client-credentials
			// server also requires grant_type=client_credentials.
			if (path == "oauth/access_token" && request.HttpMethod == "POST")
			{
				string clientPair = (string)data["client"]["id"] + ":" + (string)data["client"]["secret"];
				if (auth != "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(clientPair)))
				{
					status = 401;
					return new JObject { ["error"] = "invalid_client" };
				}
				return new JObject { ["access_token"] = data["token"], ["token_type"] = "Bearer", ["expires_in"] = "3600" };
			}

			string[] parts = path.Split('/');
			if (request.HttpMethod != "GET" || parts.Length < 3 || parts[0] != "ws" || parts[1] != "v1")
			{
				status = 404;
				return new JObject { ["error"] = "not found" };
			}
			if (auth != "Bearer " + (string)data["token"])
			{
				status = 401;
				return new JObject { ["error"] = "unauthorized" };
			}

			int pageSize = query.ContainsKey("pagesize") ? int.Parse(query["pagesize"]) : 100;
			int page = query.ContainsKey("page") ? int.Parse(query["page"]) : 1;
			string route = string.Join("/", parts.Skip(2));

			if (route == "district")
				return new JObject { ["district"] = data["district"] };

			if (route == "district/school")
			{
				List<JToken> schools = Items(data["schools"]).Select(s =>
				{
					JObject copy = (JObject)s.DeepClone();
					copy.Remove("staff");
					copy.Remove("students");
					return (JToken)copy;
				}).ToList();
				return Page("schools", "school", schools, pageSize, page);
			}

			if (parts.Length == 5 && parts[2] == "school" && (parts[4] == "student" || parts[4] == "staff"))
			{
				string schoolId = parts[3];
				JToken school = Items(data["schools"]).FirstOrDefault(s => (string)s["id"] == schoolId);
				if (parts[4] == "staff")
				{
					JToken staff = schoolId == "0" ? data["districtStaff"] : school?["staff"];
					return Page("staffs", "staff", Items(staff), pageSize, page);
				}
				List<JToken> students = Items(school?["students"]);
				if (query.ContainsKey("q"))
				{
					// Only field==value conditions joined by ';' are honoured, matched exactly
					// against the JSON path. PowerSchool's q also accepts wildcards and operators
					// such as =gt=. Here a condition without == makes Substring throw, which
					// Handle answers with 500.
					foreach (string condition in query["q"].Split(';', StringSplitOptions.RemoveEmptyEntries))
					{
						int at = condition.IndexOf("==");
						string field = condition.Substring(0, at);
						string value = condition.Substring(at + 2);
						students = students.Where(s => (string)s.SelectToken(field) == value).ToList();
					}
				}
				return Page("students", "student", students, pageSize, page);
			}

			if (parts.Length == 4 && parts[2] == "student")
			{
				string studentId = parts[3];
				JObject student = new JObject { ["id"] = studentId };
				List<JToken> tables = Items(data["extensions"]?[studentId]);
				// Only the first requested extension table that exists for the student is
				// returned. The student object holds just its ID and that table, not the rest of
				// the student record.
				string[] wanted = query.ContainsKey("extensions") ? query["extensions"].Split(',') : new string[0];
				JToken table = wanted.Select(w => tables.FirstOrDefault(t => (string)t["name"] == w)).FirstOrDefault(t => t != null);
				if (table != null)
					student["_extension_data"] = new JObject { ["_table_extension"] = new JObject { ["name"] = table["name"], ["_field"] = table["_field"] } };
				return new JObject { ["student"] = student };
			}

			status = 404;
			return new JObject { ["error"] = "not found" };
		}

		/// <summary>
		/// {"outer":{"inner":[...]}} for the given page, or {"outer":{}} past the end.
		/// </summary>
		private static JObject Page(string outer, string inner, List<JToken> items, int pageSize, int page)
		{
			List<JToken> pageItems = items.Skip((page - 1) * pageSize).Take(pageSize).ToList();
			JObject content = new JObject();
			if (pageItems.Count > 0)
				content[inner] = new JArray(pageItems);
			return new JObject { [outer] = content };
		}

		private static List<JToken> Items(JToken array)
		{
			return array is JArray ? array.Children().ToList() : new List<JToken>();
		}

		private static Dictionary<string, string> ParseQuery(string queryString)
		{
			Dictionary<string, string> query = new Dictionary<string, string>();
			foreach (string pair in queryString.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
			{
				int at = pair.IndexOf('=');
				if (at > 0)
					query[Uri.UnescapeDataString(pair.Substring(0, at))] = Uri.UnescapeDataString(pair.Substring(at + 1));
			}
			return query;
		}
	}
}
