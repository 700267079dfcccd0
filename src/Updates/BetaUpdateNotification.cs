/*
 * Shows a top-right overlay announcing a newer beta build, drawn over a fixed artwork frame, and
 * fills it in once an asynchronous release check finishes. _Ready builds the widgets through small
 * helpers that place each one by anchors measured in the artwork's 500×115 design space, then
 * starts LoadRelease, which awaits BetaUpdateService.Check and shows the panel only when a release
 * comes back. BetaUpdateService caches its first fetch task in a static field, so all notification
 * instances share one request, and the static Animated flag limits the slide-in to the first one
 * shown. The download button and notes link do nothing until a release is stored.
 */
using Godot;
using System;
using System.Threading.Tasks;

namespace CyberHacker.Updates {
	public partial class BetaUpdateNotification : Control {
		private BetaRelease _release;
		private ReleaseNotesDialog _notes;
		private const string Art = "res://Assets/UI/BetaUpdates/";
		private const float ArtworkWidth = 500f, ArtworkHeight = 115f;
		private readonly Color _accent = new Color("6eeaf3");
		private Label _installedVersion, _availableVersion;

		public override void _Ready() {
			Name = "BetaUpdateNotification";
			// Stays hidden until LoadRelease finds a newer release; Ignore lets clicks pass
			// through the panel's empty areas.
			Hide();
			ZIndex = 20;
			MouseFilter = MouseFilterEnum.Ignore;
			SetAnchorsAndOffsetsPreset(LayoutPreset.TopRight);
			Texture2D artwork = GD.Load<Texture2D>(Art + "cybernewsframe.png");
			// Height follows the artwork's aspect ratio at a fixed 500 px width; for example a
			// 1000×230 texture gives 500*230/1000 = 115.
			float width = ArtworkWidth, height = width * artwork.GetHeight() / artwork.GetWidth();
			Size = new Vector2(width, height);
			// Offsets from the top-right anchor put the panel 24 px in from the right edge and 18
			// px down.
			OffsetLeft = -24f - width;
			OffsetRight = -24f;
			OffsetTop = 18f;
			OffsetBottom = 18f + height;
			TextureRect image = new TextureRect() {
				Name = "Artwork",
				Texture = artwork,
				ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
				StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
				MouseFilter = MouseFilterEnum.Ignore
			};
			AddChild(image);
			image.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

			Header(49f, 21f, 402f, 16, new Color("ff6679"));
			_installedVersion = VersionDisplay("INSTALLED", 49f, 46f, 112f, 31f, _accent);
			_availableVersion = VersionDisplay("AVAILABLE", 187f, 46f, 112f, 31f, new Color("ff6679"));
			Label arrow = Copy("→", 22, _accent);
			arrow.HorizontalAlignment = HorizontalAlignment.Center;
			At(arrow, 161f, 47f, 26f, 29f);
			Download(307f, 44f, 144f);
			ReleaseNotesLink(49f, 82f, 402f, 12);
			_ = LoadRelease();
		}

		/// <summary>
		/// Turns a rectangle in artwork pixels into fractional anchors so children scale with the
		/// panel; for example x=49, width=402 gives anchors 49/500=0.098 and 451/500=0.902. Offsets
		/// are zeroed afterwards so the anchors alone decide the rectangle.
		/// </summary>
		private T At<T>(T control, float x, float y, float width, float height) where T : Control {
			AddChild(control);
			control.AnchorLeft = x / ArtworkWidth;
			control.AnchorRight = (x + width) / ArtworkWidth;
			control.AnchorTop = y / ArtworkHeight;
			control.AnchorBottom = (y + height) / ArtworkHeight;
			control.OffsetLeft = control.OffsetRight = control.OffsetTop = control.OffsetBottom = 0f;
			return control;
		}
		private Label Copy(string text, int size, Color color) {
			Label label = new Label() { Text = text, MouseFilter = MouseFilterEnum.Ignore, VerticalAlignment = VerticalAlignment.Center };
			label.AddThemeFontSizeOverride("font_size", size);
			label.AddThemeColorOverride("font_color", color);
			return label;
		}
		private void Header(float x, float y, float width, int size, Color color) {
			TextureRect icon = new TextureRect() { Texture = GD.Load<Texture2D>(Art + "warning.svg"), Modulate = color, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, MouseFilter = MouseFilterEnum.Ignore };
			// The icon sits 3 px lower to line up with the taller text row; the heading starts
			// after the icon plus a 9 px gap and is size+6 tall.
			At(icon, x, y + 3f, size, size);
			Label heading = Copy("NEW BETA AVAILABLE!", size, color);
			At(heading, x + size + 9f, y, width - size - 9f, size + 6);
		}
		/// <summary>
		/// Returns the label inside a bordered inset so LoadRelease can set its text later; the
		/// caption only names the inset node and is never displayed.
		/// </summary>
		private Label VersionDisplay(string caption, float x, float y, float width, float height, Color color) {
			PanelContainer inset = At(new PanelContainer() { Name = caption + "Inset", MouseFilter = MouseFilterEnum.Ignore }, x, y, width, height);
			StyleBoxFlat style = new StyleBoxFlat() { BgColor = new Color("021017d9"), BorderColor = color.Darkened(0.55f), ShadowColor = new Color(0f, 0f, 0f, 0.4f), ShadowSize = 2 };
			style.SetBorderWidthAll(1);
			style.SetContentMarginAll(2f);
			inset.AddThemeStyleboxOverride("panel", style);
			VBoxContainer layout = new VBoxContainer();
			layout.AddThemeConstantOverride("separation", 0);
			inset.AddChild(layout);
			Label version = Copy("", 15, color);
			// Arbitrary autowrap lets a long version string break anywhere instead of overflowing
			// the 112 px box.
			version.AutowrapMode = TextServer.AutowrapMode.Arbitrary;
			version.SizeFlagsHorizontal = SizeFlags.ExpandFill;
			version.SizeFlagsVertical = SizeFlags.ExpandFill;
			version.HorizontalAlignment = HorizontalAlignment.Center;
			layout.AddChild(version);
			return version;
		}
		private void Download(float x, float y, float width) {
			Texture2D normal = GD.Load<Texture2D>(Art + "download-default.png"), hover = GD.Load<Texture2D>(Art + "download-hover.png"), pressed = GD.Load<Texture2D>(Art + "download-pressed.png");
			TextureButton button = new TextureButton() { Name = "DownloadUpdate", TextureNormal = normal, TextureHover = hover, TexturePressed = pressed, TextureDisabled = pressed, TextureFocused = hover, IgnoreTextureSize = true, StretchMode = TextureButton.StretchModeEnum.KeepAspectCentered, FocusMode = FocusModeEnum.All, TooltipText = "Download beta update" };
			// Button height keeps the normal texture's aspect ratio at the given width. The
			// handler does nothing before a release is loaded and opens the URL only when
			// BetaReleaseContract.TrustedDownload accepts it.
			At(button, x, y, width, width * normal.GetHeight() / normal.GetWidth()).Pressed += () => {
				if (_release != null && BetaReleaseContract.TrustedDownload(_release.DownloadUrl))
					OS.ShellOpen(_release.DownloadUrl);
			};
		}
		private void ReleaseNotesLink(float x, float y, float width, int size) {
			LinkButton link = new LinkButton() { Name = "ReleaseNotesLink", Text = "READ THE RELEASE NOTES", Underline = LinkButton.UnderlineMode.OnHover, FocusMode = FocusModeEnum.All, TooltipText = "What's new in this beta" };
			link.AddThemeFontSizeOverride("font_size", size);
			link.AddThemeColorOverride("font_color", _accent);
			At(link, x, y, width, size + 6).Pressed += OpenNotes;
		}

		/// <summary>
		/// Started fire-and-forget from _Ready, so the await can finish after the node is freed or
		/// removed; the validity and tree checks guard every node access below. A null result
		/// leaves the panel hidden.
		/// </summary>
		private async Task LoadRelease() {
			BetaRelease release = await BetaUpdateService.Check();
			if (!IsInstanceValid(this) || !IsInsideTree() || release == null)
				return;
			_release = release;
			_installedVersion.Text = ProjectSettings.GetSetting("application/config/version").AsString();
			_availableVersion.Text = release.Version;
			// Tooltips repeat the text because long versions may wrap inside the small inset.
			_installedVersion.TooltipText = _installedVersion.Text;
			_availableVersion.TooltipText = _availableVersion.Text;
			Show();
			// Animated is static, so only the first notification shown in a run gets the entrance;
			// later ones simply appear.
			if (BetaUpdateService.Animated)
				return;
			BetaUpdateService.Animated = true;
			Modulate = new Color(1f, 1f, 1f, 0f);
			// Position is captured after Show so the tween slides back 18 px to the laid-out spot
			// while alpha rises from 0 to 1, both over 0.4 s in parallel.
			Vector2 final = Position;
			Position += new Vector2(18f, 0f);
			Tween tween = CreateTween().SetParallel();
			tween.TweenProperty(this, "modulate:a", 1f, 0.4);
			tween.TweenProperty(this, "position", final, 0.4).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
		}

		/// <summary>
		/// The dialog is created once on first use, added to this node's parent rather than to the
		/// notification, and reused on later clicks.
		/// </summary>
		private void OpenNotes() {
			if (_release == null)
				return;
			if (_notes == null) {
				_notes = new ReleaseNotesDialog() { Name = "ReleaseNotes" };
				GetParent().AddChild(_notes);
			}
			_notes.Open(_release);
		}
	}

	public static class BetaUpdateService {
		private static Task<BetaRelease> _check;
		public static bool Animated { get; set; }

		/// <summary>
		/// Returns an already completed null task for Steam builds, any channel other than
		/// standalone-beta (the default when the setting is absent), or platforms other than
		/// Windows and macOS; these checks rerun on each call. Otherwise the first Fetch task is
		/// stored and handed to every later caller, so the request runs at most once per run.
		/// </summary>
		public static Task<BetaRelease> Check() {
			string channel = ProjectSettings.GetSetting("application/distribution/channel", "standalone-beta").AsString();
			string platform = OS.GetName() == "Windows" ? "windows" : (OS.GetName() == "macOS" ? "macos" : "");
			if (OS.HasFeature("steam") || channel != "standalone-beta" || platform.Length == 0)
				return Task.FromResult<BetaRelease>(null);
			string installed = ProjectSettings.GetSetting("application/config/version").AsString();
			return _check ?? (_check = Fetch(platform, installed));
		}

		/// <summary>
		/// Failures of the listed kinds become null instead of exceptions, so callers only test for
		/// null; the 4 s timeout and 64 KiB cap bound how long and how much is read.
		/// </summary>
		private static async Task<BetaRelease> Fetch(string platform, string installed) {
			try {
				using System.Net.Http.HttpClient http = new System.Net.Http.HttpClient();
				http.Timeout = TimeSpan.FromSeconds(4);
				http.MaxResponseContentBufferSize = 64 * 1024;
				using System.Net.Http.HttpResponseMessage response = await http.GetAsync("https://updates.example/api/beta/latest?game=cyberspace-hacker&platform=" + platform).ConfigureAwait(false);
				// 204 counts as a success status, so it is checked separately as meaning no beta.
				if (!response.IsSuccessStatusCode || response.StatusCode == System.Net.HttpStatusCode.NoContent)
					return null;
				string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
				using System.Text.Json.JsonDocument document = System.Text.Json.JsonDocument.Parse(body);
				BetaRelease release = BetaReleaseContract.Parse(document.RootElement);
				// A release is returned only if it parses, the installed version is valid, and
				// Compare ranks the release strictly newer; an equal or older version yields null.
				return release != null && BetaReleaseContract.ValidVersion(installed) && BetaReleaseContract.Compare(release.Version, installed) > 0 ? release : null;
			} catch (Exception error) when (error is System.Net.Http.HttpRequestException || error is TaskCanceledException || error is System.Text.Json.JsonException || error is InvalidOperationException || error is ArgumentException) {
				return null;
			}
		}
	}
}
