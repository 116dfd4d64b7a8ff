// Stand-in for Westpac PayWay Net's token service: an HTTP server on the base URL it is given that
// knows one merchant's username, password and biller code. A POST to {base}RequestToken with the
// connector's form is answered "token=<a new token>" and the request's parameters are kept under
// that token, as PayWay keeps them for its payment page; other credentials get "error=<reason>".
// It takes no payment and answers nothing else.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;

namespace StandIns
{
	public class PayWayServer
	{
		private readonly HttpListener _listener = new HttpListener();
		private readonly string _username, _password, _billerCode;

		// The parameters of each token request that was granted, by token.
		public readonly Dictionary<string, NameValueCollection> Tokens = new Dictionary<string, NameValueCollection>();

		public PayWayServer(string baseUrl, string username, string password, string billerCode)
		{
			_username = username;
			_password = password;
			_billerCode = billerCode;
			_listener.Prefixes.Add(baseUrl);
			_listener.Start();
			new Thread(() => { while (true) Answer(_listener.GetContext(), new Uri(baseUrl).AbsolutePath + "RequestToken"); }) { IsBackground = true }.Start();
		}

		private void Answer(HttpListenerContext context, string requestTokenPath)
		{
			string answer = string.Empty;
			if (context.Request.HttpMethod == "POST" && context.Request.Url.AbsolutePath == requestTokenPath)
			{
				var form = HttpUtility.ParseQueryString(new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd());
				if (form["username"] != _username || form["password"] != _password)
					answer = "error=Invalid username or password";
				else if (form["biller_code"] != _billerCode)
					answer = "error=Unknown biller code";
				else
				{
					string token = Guid.NewGuid().ToString("N");
					lock (Tokens) Tokens[token] = form;
					answer = "token=" + token;
				}
			}
			else context.Response.StatusCode = 404;
			var body = Encoding.UTF8.GetBytes(answer);
			context.Response.OutputStream.Write(body, 0, body.Length);
			context.Response.Close();
		}
	}
}
