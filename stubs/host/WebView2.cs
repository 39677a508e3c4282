// A plain stand-in for Edge's WebView2, which runs on Windows only; a browser engine is not rebuilt here.
// It plays the page as a pipe so that the window and its bridge run: each line of standard input is one
// message the page posts, and every reply or script the program sends the page is one line of standard
// output. The control paints the address it is showing.
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
	public sealed class WebView2RuntimeNotFoundException : Exception
	{
	}

	public sealed class CoreWebView2EnvironmentOptions
	{
		public CoreWebView2EnvironmentOptions(string additionalBrowserArguments) => AdditionalBrowserArguments = additionalBrowserArguments;

		public string AdditionalBrowserArguments { get; }
	}

	public sealed class CoreWebView2Environment
	{
		private CoreWebView2Environment()
		{
		}

		public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
		{
			Directory.CreateDirectory(userDataFolder);
			return Task.FromResult(new CoreWebView2Environment());
		}
	}

	public enum CoreWebView2HostResourceAccessKind
	{
		Deny,
		Allow,
		DenyCors,
	}

	public enum CoreWebView2PermissionState
	{
		Default,
		Allow,
		Deny,
	}

	public sealed class CoreWebView2Settings
	{
		public bool AreDefaultContextMenusEnabled { get; set; } = true;
		public bool IsZoomControlEnabled { get; set; } = true;
		public bool IsStatusBarEnabled { get; set; } = true;
		public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
		public bool AreDevToolsEnabled { get; set; } = true;
	}

	public sealed class CoreWebView2PermissionRequestedEventArgs : EventArgs
	{
		public string Uri { get; set; } = "";
		public CoreWebView2PermissionState State { get; set; }
	}

	public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
	{
		public string Uri { get; set; } = "";
		public bool Handled { get; set; }
	}

	public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
	{
		public CoreWebView2NavigationStartingEventArgs(string uri) => Uri = uri;

		public string Uri { get; }
		public bool Cancel { get; set; }
	}

	public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
	{
		public CoreWebView2WebMessageReceivedEventArgs(string json) => WebMessageAsJson = json;

		public string WebMessageAsJson { get; }
	}

	public sealed class CoreWebView2
	{
		private static readonly object Output = new();
		private readonly Control _owner;
		private readonly Dictionary<string, string> _folders = new(StringComparer.OrdinalIgnoreCase);
		private bool _listening;

		internal CoreWebView2(Control owner) => _owner = owner;

		public CoreWebView2Settings Settings { get; } = new();

		/// <summary>The page on show, once a navigation has gone through.</summary>
		internal string? Source { get; private set; }

		public event EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested;
		public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
		public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
		public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

		public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) =>
			_folders[hostName] = folderPath;

		public void Navigate(string uri)
		{
			CoreWebView2NavigationStartingEventArgs args = new(uri);
			NavigationStarting?.Invoke(this, args);
			if (args.Cancel) return;
			Uri address = new(uri);
			// Only a mapped host can be shown: there is no network browser behind this stand-in.
			if (!_folders.TryGetValue(address.Host, out string? folder))
				throw new InvalidOperationException("No folder is mapped to the host " + address.Host);
			string file = Path.Combine(folder, Uri.UnescapeDataString(address.AbsolutePath).TrimStart('/'));
			if (!File.Exists(file)) throw new FileNotFoundException("The page " + uri + " is not in " + folder, file);
			Source = uri;
			_owner.Invalidate();
			if (!_listening) Listen();
		}

		public Task<string> ExecuteScriptAsync(string javaScript)
		{
			Write(javaScript);
			return Task.FromResult("null");
		}

		public void PostWebMessageAsJson(string webMessageAsJson) => Write(webMessageAsJson);

		private static void Write(string line)
		{
			lock (Output)
			{
				Console.Out.WriteLine(line);
				Console.Out.Flush();
			}
		}

		/// <summary>The page's messages arrive on the window's thread, as the browser raises them.</summary>
		private void Listen()
		{
			_listening = true;
			Thread reader = new(() =>
			{
				string? line;
				while ((line = Console.In.ReadLine()) != null)
				{
					if (line.Trim() == "" || _owner.IsDisposed) continue;
					string json = line;
					_owner.BeginInvoke(new Action(() => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(json))));
				}
			}) { IsBackground = true, Name = "page messages" };
			reader.Start();
		}
	}
}

namespace Microsoft.Web.WebView2.WinForms
{
	public class WebView2 : Control
	{
		public CoreWebView2 CoreWebView2 { get; private set; } = null!;

		public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
		{
			CoreWebView2 ??= new CoreWebView2(this);
			return Task.CompletedTask;
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			TextRenderer.DrawText(e.Graphics, CoreWebView2?.Source ?? "", Font, ClientRectangle, ForeColor,
				TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
		}
	}
}
