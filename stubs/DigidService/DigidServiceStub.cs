// Stands in for the outside e-ID (DIGID) service, which can't be had here; nothing in the program builds its
// sign-in's start address, so the person opens this stand-in's page. It serves, on loopback only:
// - "/" the sign-in page: it sends the browser on to the program's /__token with the handshake address (hsurl) and
//   a pairing code (base32 of a 32-byte session key and the commitment: the public part of the user's ephemeral
//   key), as DigidTokenHandler and CubeAuthenticationHandshake decode it; and a form that has the stand-in hold a
//   credential for a user, as an earlier digid-setup (on Windows) would have stored it;
// - "/handshake": GET, then the "challenge" POST, answered with the handshake's JSON (success, message, data: the
//   user's ECAP response, token, ttl, sepl naming the "scm" and "ca" endpoints with their token);
// - "/scm" the credential store (P4653CredentialStoreClient): one PKCS #12 per key for the bearer token's user,
//   GET 404 when none, 200 with it, POST stores it;
// - "/ca" the authority (DigidAuthority): GET its root certificate or a voucher code, POST a PKCS #10 request.
// A refusal is a 403 with its reason.
// Start: mono stubs/DigidService/bin/Debug/net48/DigidService.exe [port (42104)] [program address (http://127.0.0.1:11901/)]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using Common;
using Communication.Server.DIGID.Messages;
using Newtonsoft.Json;
using Security.Interfaces;

namespace Stubs.DigidService
{
	public class DigidServiceStub : IDisposable
	{
		private const int TokenLifetime = 3600;

		private readonly HttpListener _listener = new HttpListener();
		private readonly TextWriter _output;
		private readonly Thread _thread;
		private readonly Dictionary<string, DigidUser> _users = new Dictionary<string, DigidUser>();
		private readonly Dictionary<string, Tuple<DigidUser, ISecurityProtocolTerminal>> _sessions = new Dictionary<string, Tuple<DigidUser, ISecurityProtocolTerminal>>();
		private readonly Dictionary<string, Tuple<DigidUser, DateTime>> _tokens = new Dictionary<string, Tuple<DigidUser, DateTime>>();
		private readonly Dictionary<string, byte[]> _records = new Dictionary<string, byte[]>();

		/// <summary>
		/// The stand-in's address, http://127.0.0.1:port/.
		/// </summary>
		public string Address { get; }

		/// <summary>
		/// The program's address, where the sign-in page sends the browser on.
		/// </summary>
		public string Program { get; }

		public DigidAuthority Authority { get; } = new DigidAuthority();

		public DigidServiceStub(int port, string program, TextWriter output)
		{
			Address = "http://127.0.0.1:" + port + "/";
			Program = program.EndsWith("/") ? program : program + "/";
			_output = output;
			_listener.Prefixes.Add(Address);
			_listener.Start();
			_thread = new Thread(Serve) { IsBackground = true };
			_thread.Start();
		}

		public static void Main(string[] args)
		{
			var port = args.Length > 0 ? int.Parse(args[0]) : 42104;
			var program = args.Length > 1 ? args[1] : "http://127.0.0.1:11901/";
			using (var stub = new DigidServiceStub(port, program, Console.Out))
			{
				Console.WriteLine("DIGID stand-in: open " + stub.Address + " (signs in to " + stub.Program + ")");
				Thread.Sleep(Timeout.Infinite);
			}
		}

		/// <summary>
		/// The sign-in's redirect to the program's token handler for the user (created on first use).
		/// </summary>
		public string StartSignIn(string login)
		{
			var user = GetUser(login);
			var terminal = user.StartHandshake(out var commitment);
			var sessionkey = new byte[32];
			using (var rng = RandomNumberGenerator.Create())
			{
				rng.GetBytes(sessionkey);
			}

			var code = Base32Encoding.GetString(sessionkey.Concat(commitment).ToArray());

			lock (_sessions)
			{
				_sessions[code] = Tuple.Create(user, terminal);
			}

			return Program + "__token?hsurl=" + Uri.EscapeDataString(Address + "handshake") + "&code=" + code;
		}

		/// <summary>
		/// Has the store hold a credential for the user under the key, issued by the stand-in's authority.
		/// </summary>
		public void HoldCredential(string login, string password, string repository, string key)
		{
			var user = GetUser(login);
			var pkcs12 = Authority.IssueCredential(user.Name, password, repository);

			lock (_records)
			{
				_records[user.Login + "\n" + Base32Encoding.GetString(key.ToUTF8())] = pkcs12;
			}
		}

		private DigidUser GetUser(string login)
		{
			if (string.IsNullOrWhiteSpace(login))
			{
				throw new UnauthorizedAccessException("E4648-41: user name required.");
			}

			lock (_users)
			{
				if (!_users.TryGetValue(login, out var user))
				{
					_users[login] = user = new DigidUser(login);
				}
				return user;
			}
		}

		private void Serve()
		{
			while (_listener.IsListening)
			{
				HttpListenerContext context;
				try
				{
					context = _listener.GetContext();
				}
				catch (Exception)
				{
					return;
				}
				ThreadPool.QueueUserWorkItem(_ => Answer(context));
			}
		}

		private void Answer(HttpListenerContext context)
		{
			var request = context.Request;
			var response = context.Response;
			var status = 200;

			try
			{
				var body = new MemoryStream();
				request.InputStream.CopyTo(body);

				switch (request.Url.AbsolutePath)
				{
					case "/":
						Reply(response, 200, "text/html", Encoding.UTF8.GetBytes(GetPage(null)));
						break;
					case "/signin":
						status = 303;
						response.StatusCode = status;
						response.RedirectLocation = StartSignIn(request.QueryString["user"]);
						break;
					case "/hold":
						var form = HttpUtility.ParseQueryString(Encoding.UTF8.GetString(body.ToArray()));
						HoldCredential(form["user"], form["password"] ?? string.Empty, form["repository"], form["key"] ?? "dorleria:4656:main");
						Reply(response, 200, "text/html", Encoding.UTF8.GetBytes(GetPage("The store holds a credential of " + GetUser(form["user"]).Name + ".")));
						break;
					case "/handshake":
						Reply(response, 200, "application/json", Encoding.UTF8.GetBytes(Handshake(request.HttpMethod == "POST" ? body.ToArray() : null)));
						break;
					case "/scm":
						status = Store(request, response, body.ToArray());
						break;
					case "/ca":
						if (request.HttpMethod == "POST")
						{
							Reply(response, 200, "application/pkcs7-mime", Authority.SignRequest(body.ToArray(), GetTokenUser(request).Name));
						}
						else if (request.QueryString["kind"] == "voucher-code")
						{
							Reply(response, 200, "application/pkcs7-mime", Authority.GetVoucher(request.QueryString["domain"], request.QueryString["certhash"], request.QueryString["repo"]));
						}
						else
						{
							Reply(response, 200, "application/pkix-cert", Authority.RootCertificate);
						}
						break;
					default:
						status = 404;
						Reply(response, 404, "text/plain", Encoding.UTF8.GetBytes("E4648-42: " + request.Url.AbsolutePath + " not found."));
						break;
				}
			}
			catch (Exception e)
			{
				status = e is UnauthorizedAccessException ? 403 : 400;
				var reason = (e as AggregateException)?.InnerException?.Message ?? e.Message;
				try
				{
					Reply(response, status, "text/plain", Encoding.UTF8.GetBytes(reason));
				}
				catch (Exception)
				{
				}
			}
			finally
			{
				Print(request.HttpMethod + " " + request.Url.PathAndQuery + " -> " + status);
				response.Close();
			}
		}

		/// <summary>
		/// The handshake: GET (no body) answers that it is ready; the "challenge" POST answers the program's ECAP
		/// challenge with the user's response, a token and the service endpoints.
		/// </summary>
		private string Handshake(byte[] body)
		{
			var result = new HandshakeResponse { success = true, message = "M4648-43: DIGID handshake ready." };

			if (body != null)
			{
				var request = JsonConvert.DeserializeObject<HandshakeRequest>(Encoding.UTF8.GetString(body));
				Tuple<DigidUser, ISecurityProtocolTerminal> session = null;

				lock (_sessions)
				{
					if (request.code != null && _sessions.TryGetValue(request.code, out session))
					{
						_sessions.Remove(request.code);
					}
				}

				result.op = request.op;

				if (request.op != HandshakeOpCode.challenge.ToString() || session == null)
				{
					result.success = false;
					result.message = "E4648-44: no sign-in with this code awaits a " + request.op.Quote() + ".";
					return JsonConvert.SerializeObject(result);
				}

				try
				{
					result.data = (byte[])session.Item2.Process(request.data);
				}
				catch (Exception e)
				{
					result.success = false;
					result.message = "E4648-45: handshake failed: " + e.Message;
					return JsonConvert.SerializeObject(result);
				}

				var token = new byte[20];
				using (var rng = RandomNumberGenerator.Create())
				{
					rng.GetBytes(token);
				}

				result.token = Base32Encoding.GetString(token);
				result.ttl = TokenLifetime;
				result.message = "M4648-46: " + session.Item1.Name + " signed in.";
				result.sepl = new List<HandshakeServiceBinding>
				{
					new HandshakeServiceBinding { service = "scm", endpoint = "scm", token = result.token },
					new HandshakeServiceBinding { service = "ca", endpoint = "ca", token = result.token },
				};

				lock (_tokens)
				{
					_tokens[result.token] = Tuple.Create(session.Item1, DateTime.UtcNow.AddSeconds(TokenLifetime));
				}
			}

			return JsonConvert.SerializeObject(result);
		}

		/// <summary>
		/// The credential store: a record per key of the token's user.
		/// </summary>
		private int Store(HttpListenerRequest request, HttpListenerResponse response, byte[] body)
		{
			var user = GetTokenUser(request);
			var key = request.QueryString["key"];

			if (string.IsNullOrWhiteSpace(key))
			{
				throw new UnauthorizedAccessException("E4653-41: key required.");
			}

			key = user.Login + "\n" + key;

			lock (_records)
			{
				if (request.HttpMethod == "POST")
				{
					_records[key] = body;
				}
				else if (!_records.TryGetValue(key, out body))
				{
					Reply(response, 404, "text/plain", Encoding.UTF8.GetBytes("E4653-42: no record."));
					return 404;
				}
			}

			Reply(response, 200, "application/x-pkcs12", body);
			return 200;
		}

		private DigidUser GetTokenUser(HttpListenerRequest request)
		{
			var header = request.Headers["Authorization"] ?? request.Headers["X-Authorization"] ?? string.Empty;
			var token = header.StartsWith("Bearer ") ? header.Substring(7) : null;
			Tuple<DigidUser, DateTime> entry = null;

			lock (_tokens)
			{
				if (token == null || !_tokens.TryGetValue(token, out entry))
				{
					throw new UnauthorizedAccessException("E4655-41: access token missing or unknown.");
				}
			}

			if (entry.Item2 < DateTime.UtcNow)
			{
				throw new UnauthorizedAccessException("E4655-42: access token expired.");
			}

			return entry.Item1;
		}

		private string GetPage(string notice)
		{
			return "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>DIGID stand-in</title></head><body>"
				+ "<h1>DIGID stand-in</h1>"
				+ (notice == null ? string.Empty : "<p>" + HttpUtility.HtmlEncode(notice) + "</p>")
				+ "<h2>Sign in to " + HttpUtility.HtmlEncode(Program) + "</h2>"
				+ "<form method=\"get\" action=\"/signin\"><label>User name <input name=\"user\"></label> <button>Sign in</button></form>"
				+ "<h2>Hold a credential</h2><p>Issues a key and certificate for the user and keeps them in the credential store, protected by the password, as an earlier digid-setup would.</p>"
				+ "<form method=\"post\" action=\"/hold\"><label>User name <input name=\"user\"></label> <label>Password <input name=\"password\" type=\"password\"></label> "
				+ "<label>Repository <input name=\"repository\"></label> <input type=\"hidden\" name=\"key\" value=\"dorleria:4656:main\"> <button>Hold</button></form>"
				+ "</body></html>";
		}

		private static void Reply(HttpListenerResponse response, int status, string type, byte[] content)
		{
			response.StatusCode = status;
			response.ContentType = type;
			response.ContentLength64 = content.Length;
			response.OutputStream.Write(content, 0, content.Length);
		}

		private void Print(string line)
		{
			lock (_output)
			{
				_output.WriteLine(line);
				_output.Flush();
			}
		}

		public void Dispose()
		{
			_listener.Close();
		}
	}
}
