/*
 * Loads embedded art and builds frozen WPF brushes, effects, icon frames and rounded screenshots
 * for the client window. DialArtwork draws a ring of 48 ticks and, while online and visible, runs
 * an endless 0-to-1 animation whose value moves a fading highlight wave around the ring.
 * BillingClient talks to a JSON billing API through a single HttpClient and turns every transport,
 * status and parse failure into a UserFault message. A payment flow registers an account, opens a
 * session with a 64-hex token, then builds the checkout link from that session's ticket.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Xml;
using Microsoft.Win32;

namespace GarleTo {
internal static class Art {
/// <summary>
/// Looks the resource up by its exact manifest name and returns its whole content as text.
/// </summary>
internal static string Resource(string name) {
using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)) {
if (stream == null) throw new InvalidOperationException("Missing resource");
using (StreamReader reader = new StreamReader(stream)) return reader.ReadToEnd();
}
}

internal static Geometry Logo() {
// A null resolver keeps the loader from fetching external entities or DTDs that the SVG refers to.
XmlDocument source = new XmlDocument { XmlResolver = null };
source.LoadXml(Resource("logo.svg"));
// Only the root's first child element named path, in any namespace, is parsed; a logo without one
// fails here.
Geometry geometry = Geometry.Parse(source.DocumentElement.SelectSingleNode("*[local-name()='path']").Attributes["d"].Value);
geometry.Freeze();
return geometry;
}

internal static Color ColorOf(string hex) { return (Color)ColorConverter.ConvertFromString(hex); }
internal static SolidColorBrush Brush(string hex) { SolidColorBrush brush = new SolidColorBrush(ColorOf(hex)); brush.Freeze(); return brush; }
internal static LinearGradientBrush Gradient(string first, string last, double angle) { LinearGradientBrush brush = new LinearGradientBrush(ColorOf(first), ColorOf(last), angle); brush.Freeze(); return brush; }
internal static RadialGradientBrush Radial(string first, string last, Point origin, double radius) { RadialGradientBrush brush = new RadialGradientBrush(ColorOf(first), ColorOf(last)) { Center = origin, GradientOrigin = origin, RadiusX = radius, RadiusY = radius }; brush.Freeze(); return brush; }
/// <summary>
/// Direction 315 casts the shadow down and to the right.
/// </summary>
internal static DropShadowEffect Shadow(string color, double depth, double radius, double opacity) { DropShadowEffect effect = new DropShadowEffect { Color = ColorOf(color), Direction = 315, ShadowDepth = depth, BlurRadius = radius, Opacity = opacity }; effect.Freeze(); return effect; }

internal static ImageSource WindowIcon() {
using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("GARLETO.ico")) {
IconBitmapDecoder decoder = new IconBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
// OnLoad decodes the pixels before the stream is disposed; First throws if the icon has no
// 64-pixel-wide frame.
return decoder.Frames.First(frame => frame.PixelWidth == 64);
}
}

/// <summary>
/// Renders the surface at device resolution, clipped to its rounded corners; a 400 by 300 border at
/// 150% scaling yields a 600 by 450 pixel bitmap.
/// </summary>
internal static BitmapSource WindowScreenshot(Border surface) {
DpiScale dpi = VisualTreeHelper.GetDpi(surface);
DrawingVisual visual = new DrawingVisual();
Rect bounds = new Rect(surface.RenderSize);
// The top-left radius is used for all four corners.
double round = surface.CornerRadius.TopLeft;
using (DrawingContext context = visual.RenderOpen())
context.DrawRoundedRectangle(new VisualBrush(surface) { Viewbox = bounds, ViewboxUnits = BrushMappingMode.Absolute }, null, bounds, round, round);
RenderTargetBitmap bitmap = new RenderTargetBitmap((int)Math.Ceiling(bounds.Width * dpi.DpiScaleX), (int)Math.Ceiling(bounds.Height * dpi.DpiScaleY), dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
bitmap.Render(visual);
bitmap.Freeze();
return bitmap;
}

internal static void WritePng(BitmapSource bitmap, Stream target) {
PngBitmapEncoder encoder = new PngBitmapEncoder();
encoder.Frames.Add(BitmapFrame.Create(bitmap));
encoder.Save(target);
}
}

internal sealed class DialArtwork : FrameworkElement {
private const int TickCount = 48;
/// <summary>
/// Unit vectors step clockwise from twelve o'clock, 7.5 degrees apart; the y component is negated
/// because screen y grows downward, so index 12 points right.
/// </summary>
private static readonly Vector[] Directions = Enumerable.Range(0, TickCount).Select(index => new Vector(Math.Sin(index * Math.PI / 24), -Math.Cos(index * Math.PI / 24))).ToArray();
private static readonly Pen DarkTick = TickPen("#A4A095");
private static readonly Pen LightTick = TickPen("#7C715A");
private static readonly Pen DarkAccent = TickPen("#FED215", 1.55);
private static readonly Pen LightAccent = TickPen("#896714", 1.55);
private static readonly Brush Halo = Art.Radial("#39FED215", "#00FED215", new Point(.5, .5), .5);
/// <summary>
/// AffectsRender makes each animated value re-run OnRender.
/// </summary>
private static readonly DependencyProperty SweepPositionProperty = DependencyProperty.Register("SweepPosition", typeof(double), typeof(DialArtwork), new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));
private bool online, sweeping;

internal DialArtwork() {
Loaded += (sender, args) => RefreshMotion();
IsVisibleChanged += (sender, args) => RefreshMotion();
Unloaded += (sender, args) => StopSweep();
}

internal bool Online {
get { return online; }
set { if (online != value) { online = value; RefreshMotion(); InvalidateVisual(); } }
}

internal bool Light { get; set; }
internal double SweepPosition { get { return (double)GetValue(SweepPositionProperty); } }

internal void RefreshMotion() {
Window window = Window.GetWindow(this);
// Animates only when the dial is online, loaded and visible, system client-area animation is on,
// and the window is not minimized.
bool wanted = Online && IsLoaded && IsVisible && SystemParameters.ClientAreaAnimation && (window == null || window.WindowState != WindowState.Minimized);
if (!wanted) { StopSweep(); return; }
// The flag keeps repeated calls from restarting the sweep at zero.
if (sweeping) return;
sweeping = true;
BeginAnimation(SweepPositionProperty, new DoubleAnimation(0, 1, TimeSpan.FromSeconds(4.08)) { RepeatBehavior = RepeatBehavior.Forever });
}

/// <summary>
/// Passing null removes the animation, so the value falls back to its base of 0.
/// </summary>
private void StopSweep() { if (!sweeping) return; sweeping = false; BeginAnimation(SweepPositionProperty, null); }

protected override void OnRender(DrawingContext drawing) {
Point center = new Point(ActualWidth / 2, ActualHeight / 2);
// The radius is half the smaller side minus a 10 margin, capped at 153, so the dial needs at least
// a 224 by 224 area to draw at all.
double outer = Math.Min(Math.Min(ActualWidth, ActualHeight) / 2 - 10, 153);
if (outer < 102) return;
if (Online) drawing.DrawEllipse(Halo, null, center, outer * .85, outer * .85);
Pen tick = Light ? LightTick : DarkTick;
Pen accent = Light ? LightAccent : DarkAccent;
double phase = SweepPosition;
for (int index = 0; index < TickCount; index++) {
// Every fourth tick is long, which gives 12 major ticks.
int length = index % 4 == 0 ? 10 : 4;
Point start = center + Directions[index] * (outer - length);
Point end = center + Directions[index] * outer;
drawing.PushOpacity(Online ? .34 : .27);
drawing.DrawLine(tick, start, end);
drawing.Pop();
if (!Online) continue;
// Gives how far, in turns, the tick trails the sweep head; at phase .3, tick 12 gets (.3 + 1 -
// .25) % 1 = .05, which gives opacity .555.
double distance = (phase + 1 - index / (double)TickCount) % 1;
// Online but not animating shows every accent at a flat .12.
double opacity = sweeping ? WaveOpacity(distance) : .12;
if (opacity <= 0) continue;
drawing.PushOpacity(opacity);
drawing.DrawLine(accent, start, end);
drawing.Pop();
}
}

private static Pen TickPen(string color, double width = 1) { Pen pen = new Pen(Art.Brush(color), width); pen.Freeze(); return pen; }
/// <summary>
/// A rise to .72 by .03, then falls to .39 by .07, .13 by .13 and 0 by .22, so about ten ticks glow
/// behind the head.
/// </summary>
private static double WaveOpacity(double phase) {
if (phase < .03) return phase / .03 * .72;
if (phase < .07) return .72 - (phase - .03) / .04 * .33;
if (phase < .13) return .39 - (phase - .07) / .06 * .26;
return phase < .22 ? .13 * (.22 - phase) / .09 : 0;
}
}

internal sealed class BillingClient : IDisposable {
private static readonly Uri Checkout = new Uri("https://billing.example/subscription/");
/// <summary>
/// Checkout ends in a slash, so this resolves to the subscription path plus api/.
/// </summary>
private static readonly Uri Api = new Uri(Checkout, "api/");
private readonly HttpClient http;
internal sealed class Session { public string ticket { get; set; } public string publicId { get; set; } public int expiresIn { get; set; } }
private sealed class Availability { public bool live { get; set; } }

internal async Task<bool> IsLive(CancellationToken cancel) {
Availability state = await Send<Availability>("availability", null, null, cancel).ConfigureAwait(false);
// A 404 or 503 from availability yields null here and reads as not live.
return state != null && state.live;
}

internal static string NewInstallationKey() {
byte[] bytes = new byte[32];
using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
// The 32 random bytes become 64 lowercase hex characters, and the byte buffer is wiped after the
// string is built.
try { return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant(); }
finally { Array.Clear(bytes, 0, bytes.Length); }
}

internal async Task<Account> Register(string key, string device, CancellationToken cancel) {
// \A and \z reject a trailing newline, which $ would accept; a null key or device is treated as
// empty and fails.
if (!Regex.IsMatch(key ?? "", "\\A[a-f0-9]{64}\\z") || !Regex.IsMatch(device ?? "", "\\A[a-f0-9]{32}\\z")) throw new UserFault("Не удалось подготовить защищённый аккаунт.");
Account account = await Send<Account>("account", new { key = key, device = device }, null, cancel).ConfigureAwait(false);
// The status is set to expired before Validate, whatever the server returned.
account.status = "expired";
return account.Validate(null);
}

internal async Task<Session> OpenSession(string token, CancellationToken cancel) {
if (!Regex.IsMatch(token ?? "", "\\A[a-f0-9]{64}\\z")) throw new UserFault("Для оплаты нужен действительный аккаунт.");
// Non-null data makes Send use POST even with no fields.
Session session = await Send<Session>("session", new { }, token, cancel).ConfigureAwait(false);
// Only a 64-hex ticket with a lifetime of 1 to 90 is accepted.
if (session == null || !Regex.IsMatch(session.ticket ?? "", "\\A[a-f0-9]{64}\\z") || session.expiresIn < 1 || session.expiresIn > 90) throw new UserFault("Не удалось открыть защищённое окно оплаты.");
return session;
}

internal static Uri CheckoutUrl(Session session) {
if (session == null || !Regex.IsMatch(session.ticket ?? "", "\\A[a-f0-9]{64}\\z")) throw new UserFault("Ссылка оплаты устарела.");
// The ticket goes in the fragment, which browsers do not send to the server.
return new Uri(Checkout, "#" + session.ticket);
}

private async Task<T> Send<T>(string route, object data, string token, CancellationToken cancel) {
try {
// GET when there is no data, otherwise POST with a JSON body.
using (HttpRequestMessage request = new HttpRequestMessage(data == null ? HttpMethod.Get : HttpMethod.Post, new Uri(Api, route))) {
request.Headers.UserAgent.ParseAdd("Client-Windows");
request.Headers.Accept.ParseAdd("application/json");
if (token != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
if (data != null) request.Content = new StringContent(DataJson.Write(data), Encoding.UTF8, "application/json");
using (HttpResponseMessage response = await http.SendAsync(request, cancel).ConfigureAwait(false)) {
// Only the availability route treats 404 and 503 as a normal "not available" answer.
if (route == "availability" && (response.StatusCode == System.Net.HttpStatusCode.NotFound || response.StatusCode == System.Net.HttpStatusCode.ServiceUnavailable)) return default(T);
if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized || response.StatusCode == System.Net.HttpStatusCode.Forbidden) throw new UserFault("Оплата для этого аккаунта ещё не подключена. Подписка и подключение PROXY сохранены.");
if (response.StatusCode == (System.Net.HttpStatusCode)429) throw new UserFault("Слишком много запросов. Подожди немного.");
if (!response.IsSuccessStatusCode) throw new UserFault("Сервис оплаты сейчас недоступен. Попробуй позже.");
string value = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
return DataJson.Read<T>(value);
}
}
} catch (OperationCanceledException) {
// Caller cancellation is rethrown as is; a cancel the caller did not request is reported as a
// timeout.
cancel.ThrowIfCancellationRequested();
throw new UserFault("Сервис оплаты не ответил вовремя.");
} catch (HttpRequestException) {
throw new UserFault("Не удалось связаться с сервисом оплаты.");
} catch (ArgumentException) {
throw new UserFault("Сервис оплаты вернул некорректный ответ.");
} catch (InvalidOperationException) {
throw new UserFault("Сервис оплаты вернул некорректный ответ.");
}
}
public void Dispose() { http.Dispose(); }

/// <summary>
/// Redirects and cookies are off, each call gets 25 seconds, and buffered responses are limited to
/// 64 KB.
/// </summary>
public BillingClient() { http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { Timeout = TimeSpan.FromSeconds(25), MaxResponseContentBufferSize = 65536 }; }
}
}
