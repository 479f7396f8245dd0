/*
 * Drives the routing, site-list, activation-key, account and connection parts of a WPF desktop
 * window. Each routing or site change edits the `local` settings, persists them through TrySave,
 * and puts back the previous values when saving fails. PaintRoutingNote compares the applied
 * snapshots with `local` to tell whether a reconnect is needed. SetConnection is the central state
 * change: it records the new state first, then repaints time, location, controls and the routing
 * note, and starts or stops the pulse animations.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Forms=System.Windows.Forms;
namespace GarleTo{
internal sealed partial class Desktop
{
/// <summary>
/// Colours the tab and scales its content to 1.12 when active. The final scale is set as a local
/// value and running animations are cleared, so the end state holds even when no animation runs.
/// The optional 190 ms animation uses FillBehavior.Stop and so hands back to that local value.
/// </summary>
void SetTab(string name,bool active)
{
Button button=Get<Button>(name);
button.Foreground=Token(active?"Ink":"Muted");
FrameworkElement content=button.Content as FrameworkElement;
if(content==null)return;
ScaleTransform scale=content.RenderTransform as ScaleTransform;
if(scale==null)
{
scale=new ScaleTransform();content.RenderTransformOrigin=new Point(.5,.5);content.RenderTransform=scale;
}
double target=active?1.12:1;
// GetAnimationBaseValue ignores a running animation, so a tab already heading to the same target
// is not restarted.
if((double)scale.GetAnimationBaseValue(ScaleTransform.ScaleXProperty)==target)return;
double from=scale.ScaleX;scale.ScaleX=scale.ScaleY=target;
scale.BeginAnimation(ScaleTransform.ScaleXProperty,null);scale.BeginAnimation(ScaleTransform.ScaleYProperty,null);
if(!Window.IsLoaded||!SystemParameters.ClientAreaAnimation)return;
DoubleAnimation settle=new DoubleAnimation(from,target,TimeSpan.FromMilliseconds(190)){EasingFunction=new CubicEase{EasingMode=EasingMode.EaseOut},FillBehavior=FillBehavior.Stop};
scale.BeginAnimation(ScaleTransform.ScaleXProperty,settle);scale.BeginAnimation(ScaleTransform.ScaleYProperty,settle);
}
/// <summary>
/// Builds one toggle per RouteService. Checked means the service is absent from bypassServices.
/// Every service Id needs an entry in route-icons.json, or the dictionary indexer throws.
/// </summary>
void MountRoutingControls()
{
StackPanel panel=Get<StackPanel>("ServiceToggles");Dictionary<string,string> icons=DataJson.Read<Dictionary<string,string>>(Art.Resource("route-icons.json"));
foreach(RouteService service in RouteService.All)
{
ToggleButton toggle=new ToggleButton{Content=service.Name,Tag=Geometry.Parse(icons[service.Id]),BorderThickness=new Thickness(0),Style=(Style)Window.Resources["ServiceToggle"],IsChecked=!local.bypassServices.Contains(service.Id)};
AutomationProperties.SetName(toggle,service.Name+" через PROXY");AutomationProperties.SetAutomationId(toggle,"Route-"+service.Id);
toggle.Checked+=(sender,args)=>SaveRoute(service.Id,toggle);toggle.Unchecked+=(sender,args)=>SaveRoute(service.Id,toggle);
panel.Children.Add(toggle);
}
}
void SaveRoute(string id,ToggleButton toggle)
{
// Rolling back IsChecked below raises Checked/Unchecked again, and this flag makes that re-entry
// return without saving.
if(restoringRoute)return;
string[] previous=local.bypassServices;
// Rebuilds the list in RouteService.All order. The toggled id is included when unchecked; every
// other id keeps its previous membership. Example: previous {a} and b unchecked gives {a,b}. Ids
// not in All are dropped.
local.bypassServices=RouteService.All.Select(service=>service.Id).Where(key=>key==id?toggle.IsChecked!=true:previous.Contains(key)).ToArray();
if(!TrySave())
{
local.bypassServices=previous;restoringRoute=true;toggle.IsChecked=!previous.Contains(id);restoringRoute=false;
Text("RoutingNote","Не удалось сохранить настройку маршрута.");return;
}
PaintRoutingNote();
}
void PaintRoutingNote()
{
string text="Сайты по умолчанию идут через VPN.\nПравила «Напрямую» и исключения сохраняют прямое подключение.";bool pending=false;
// Only a live connection can have unapplied changes. The site dictionaries count as equal when
// their counts match and every applied key maps to the same value in `local`.
if(Connection==LinkState.On)
{
pending=!appliedBypasses.SequenceEqual(local.bypassServices)||
!appliedLocalRules.Select(rule=>rule.Line).SequenceEqual(local.routingRules.Select(rule=>rule.Line))||
!appliedVpnSites.SequenceEqual(local.vpnSites)||
appliedSites.Count!=local.sites.Count||
appliedSites.Any(site=>!local.sites.ContainsKey(site.Key)||local.sites[site.Key]!=site.Value);
text=pending?"Переподключите PROXY, чтобы применить изменения.":"Настройки применены к текущему подключению.";
}
Text("RoutingNote",text);
Get<Button>("ApplyRouting").Visibility=pending?Visibility.Visible:Visibility.Collapsed;
if(applyLocalRules!=null)applyLocalRules.Visibility=pending?Visibility.Visible:Visibility.Collapsed;
}
static string SiteDomain(string input)
{
string value=input.Trim();
if(value.Length==0||value.Length>1024)return null;
Uri uri;
if(!Uri.TryCreate(value.Contains("://")?value:"https://"+value,UriKind.Absolute,out uri)||!(uri.Scheme==Uri.UriSchemeHttp||uri.Scheme==Uri.UriSchemeHttps)||
uri.UserInfo.Length!=0||uri.HostNameType!=UriHostNameType.Dns)return null;
string host=uri.IdnHost.TrimEnd('.').ToLowerInvariant();
return host.Length<=253&&Regex.IsMatch(host,@"\A(?:[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?\.)+(?:[a-z]{2,63}|xn--[a-z0-9-]{2,59})\z")?host:null;
}
void WireSiteForm(TextBox input,Button add,TextBlock feedback,bool throughVpn)
{
add.Click+=(sender,args)=>AddSite(input,feedback,throughVpn);
input.TextChanged+=(sender,args)=>feedback.Visibility=Visibility.Collapsed;
// Marking Enter as handled stops the TextBox from processing it further.
input.KeyDown+=(sender,args)=>{if(args.Key!=Key.Enter)return;args.Handled=true;AddSite(input,feedback,throughVpn);};
}
/// <summary>
/// Checks run in order: valid domain, duplicate in the target list only, then the 50-entry limit.
/// Because SaveSite removes the domain from the other list, adding it here moves it between lists.
/// </summary>
void AddSite(TextBox input,TextBlock feedback,bool throughVpn)
{
string domain=SiteDomain(input.Text);
if(domain==null){ShowSiteFeedback(feedback,"Введите домен или ссылку на сайт.");return;}
if(throughVpn?local.vpnSites.Contains(domain):local.sites.ContainsKey(domain)){ShowSiteFeedback(feedback,"Этот сайт уже есть в списке.");return;}
if((throughVpn?local.vpnSites.Length:local.sites.Count)>=50){ShowSiteFeedback(feedback,"В список можно добавить до 50 сайтов.");return;}
if(!SaveSite(domain,throughVpn,feedback))return;
input.Clear();MountSites();input.Focus();
}
void MountSites()
{
MountSiteRows(Get<StackPanel>("SiteToggles"),local.vpnSites,Get<TextBox>("SiteInput"),Get<TextBlock>("SiteFeedback"));
MountSiteRows(Get<StackPanel>("DirectSiteToggles"),local.sites.Keys,Get<TextBox>("DirectSiteInput"),Get<TextBlock>("DirectSiteFeedback"));
}
/// <summary>
/// Rebuilds the rows from scratch. The remove button passes null to SaveSite, which drops the
/// domain from both lists.
/// </summary>
void MountSiteRows(StackPanel panel,IEnumerable<string> domains,TextBox input,TextBlock feedback)
{
panel.Children.Clear();
foreach(string domain in domains)
{
DockPanel row=new DockPanel{Margin=new Thickness(0,5,0,0)};
Button remove=new Button{Content="×",Width=30,Height=32,Padding=new Thickness(0),Style=(Style)Window.Resources["ControlButton"]};
AutomationProperties.SetName(remove,"Удалить "+domain);
DockPanel.SetDock(remove,Dock.Right);
remove.Click+=(sender,args)=>{if(SaveSite(domain,null,feedback)){MountSites();input.Focus();}};
row.Children.Add(remove);
row.Children.Add(new TextBlock{Text=domain,TextTrimming=TextTrimming.CharacterEllipsis,VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(4,0,8,0)});
panel.Children.Add(row);
}
}
/// <summary>
/// Builds new collections instead of mutating, so `previous` and `previousVpn` stay intact for
/// rollback. True appends to vpnSites, false stores the domain in sites with value false, and null
/// only removes.
/// </summary>
bool SaveSite(string domain,bool? throughVpn,TextBlock feedback)
{
Dictionary<string,bool> previous=local.sites;string[] previousVpn=local.vpnSites;
local.sites=new Dictionary<string,bool>(previous);local.sites.Remove(domain);
if(throughVpn==false)local.sites[domain]=false;
local.vpnSites=throughVpn==true?previousVpn.Concat(new[]{domain}).ToArray():previousVpn.Where(item=>item!=domain).ToArray();
if(!TrySave())
{
local.sites=previous;local.vpnSites=previousVpn;
ShowSiteFeedback(feedback,"Не удалось сохранить настройку сайта.");return false;
}
feedback.Visibility=Visibility.Collapsed;PaintRoutingNote();return true;
}
static void ShowSiteFeedback(TextBlock feedback,string message)
{
feedback.Text=message;feedback.Visibility=Visibility.Visible;
}
/// <summary>
/// The flag guards re-entry while Text is reassigned. The caret is restored by counting activation
/// symbols before it, plus one position once more than four symbols precede it. Example: six
/// symbols before the caret gives index 7, capped at the formatted length.
/// </summary>
void FormatKey()
{
if(formatting)return;
TextBox input=Get<TextBox>("CodeInput");string value=input.Text;
int before=ActivationCode.Symbols(value.Substring(0,Math.Min(input.CaretIndex,value.Length))).Length;
string formatted=ActivationCode.Format(value);
if(value!=formatted)
{
formatting=true;
try
{
input.Text=formatted;
input.CaretIndex=Math.Min(formatted.Length,before+(before>4?1:0));
}
finally{formatting=false;}
}
// While no activation is running, editing resets the feedback to its default.
if(!activating)SetFeedback(DefaultFeedback(),"");
}
void PaintFeedback()
{
Get<TextBlock>("KeyFeedback").Foreground=Token(feedbackState=="Error"?"Error":feedbackState=="Success"?"Teal":"Muted");
Get<TextBox>("CodeInput").Tag=feedbackState;
}
void SetFeedback(string message,string state)
{
feedbackState=state;
Text("KeyFeedback",message);
// The default message is kept hidden; only other messages are shown.
Get<TextBlock>("KeyFeedback").Visibility=message==DefaultFeedback()?Visibility.Collapsed:Visibility.Visible;
PaintFeedback();
}
/// <summary>
/// An update for the same user that lacks publicId keeps the old one. Demo mode stores no origin.
/// </summary>
void SaveAccount(Account updated)
{
if(updated!=null&&account!=null&&updated.userId==account.userId&&string.IsNullOrEmpty(updated.publicId))
updated.publicId=account.publicId;
account=updated;
local.account=updated;
local.origin=demo?null:settings.Service.AbsoluteUri;
TrySave();PaintAccount();PaintLocation();PaintRoutingNote();
}
void OpenTelegram(Button button)
{
Text("TelegramFeedback","");
// The button's Tag holds the link, opened through the shell. Both caught failures show the same
// message.
try{Process.Start(new ProcessStartInfo((string)button.Tag){UseShellExecute=true});}
catch(System.ComponentModel.Win32Exception){Text("TelegramFeedback","Не удалось открыть ссылку Telegram.");}
catch(InvalidOperationException){Text("TelegramFeedback","Не удалось открыть ссылку Telegram.");}
}
ServerNode[] AvailableNodes()
{
// Never returns null: a missing account or node list gives an empty array.
return demo?DemoNodes:(account==null||account.nodes==null?new ServerNode[0]:account.nodes);
}
void PaintLocation()
{
ServerNode[] nodes=AvailableNodes();
// While connected, the connected location wins over the saved selection. With a single node, that
// node is shown even without a selection.
ServerNode target=Connection==LinkState.On?connectedLocation:nodes.FirstOrDefault(item=>item.id==local.nodeSelection);
if(target==null&&nodes.Length==1)target=nodes[0];
// With no target, several nodes show the automatic-choice text and otherwise a fixed default
// location.
Text("LocationCountry",target!=null?target.country:(nodes.Length>1?"Авто":"Финляндия"));
Text("LocationCity",target!=null?target.city:(nodes.Length>1?"Автоматический выбор сервера":"Хельсинки"));
bool germany=target!=null&&(target.id.StartsWith("de-",StringComparison.Ordinal)||string.Equals(target.country,"Германия",StringComparison.OrdinalIgnoreCase));
Get<Grid>("GermanFlag").Visibility=germany?Visibility.Visible:Visibility.Collapsed;
Border autoIcon=Get<Border>("AutoLocationIcon");autoIcon.Visibility=target==null&&nodes.Length>1?Visibility.Visible:Visibility.Collapsed;
// The auto icon's child is created once, on first display.
if(autoIcon.Visibility==Visibility.Visible&&autoIcon.Child==null)autoIcon.Child=ServerFlag(null);
}
/// <summary>
/// Only IO, access and cryptographic failures turn into false; any other exception propagates.
/// </summary>
bool TrySave()
{
try{store.Save(local);return true;}
catch(IOException){}catch(UnauthorizedAccessException){}catch(System.Security.Cryptography.CryptographicException){}
return false;
}
void PaintAccount()
{
Text("UserIdText",account==null?"—":account.DisplayId);Get<Button>("CopyUserId").IsEnabled=account!=null;
Text("UsageText",account==null?"—":Bytes(account.usedBytes)+(account.limitBytes>0?" / "+Bytes(account.limitBytes):""));
// Precedence: disabled status, then inability to connect, then the expiration date in Russian
// format, then a fixed note.
Text("AccessText",account==null?"—":account.status=="disabled"?"Доступ отключён":!account.CanConnect?"Подписка истекла":account.Expiration.HasValue?"До "+account.Expiration.Value.ToLocalTime().ToString("d MMMM yyyy",System.Globalization.CultureInfo.GetCultureInfo("ru-RU")):"30 дней с первого подключения");
PaintSubscriptionAccount();
}
internal static bool IsAdministrator()
{
using(WindowsIdentity identity=WindowsIdentity.GetCurrent()){return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);}
}
void SetConnection(LinkState state,string note)
{
// Traffic rates and connectedAt reset only on a real change, so repeating the same state keeps the
// timer running.
if(state!=Connection)trafficRates.Reset();
if(state!=Connection)connectedAt=state==LinkState.On?DateTimeOffset.UtcNow:default(DateTimeOffset?);
if(state==LinkState.Connecting||state==LinkState.Stopping)CloseServerPicker(false);
// Stored before the paint calls below, which read Connection.
Connection=state;
if(state==LinkState.Off)nextEntryPing=DateTimeOffset.MinValue;
linkMessage=note;
if(state!=LinkState.On)
{
Metric("Rx","0 Б/с");Metric("Tx","0 Б/с");
}
if(state==LinkState.Off)PaintPing(null);
PaintConnection();
PaintConnectionTime();
PaintLocation();UpdateControls();
PaintRoutingNote();
bool connecting=state==LinkState.Connecting&&SystemParameters.ClientAreaAnimation;
// The inner ring starts 260 ms later with a lower peak, giving a staggered double pulse.
AnimatePulse(Get<Border>("PulseOuter"),connecting,0,.54);AnimatePulse(Get<Border>("PulseInner"),connecting,260,.33);
if(state==LinkState.On&&SystemParameters.ClientAreaAnimation)
{
ScaleTransform scale=(ScaleTransform)Get<Border>("KeyCap").RenderTransform;
// The default FillBehavior holds the final scale of 1 after the settle ends.
DoubleAnimation settle=new DoubleAnimation(.91,1,TimeSpan.FromMilliseconds(290)){EasingFunction=new CubicEase{EasingMode=EasingMode.EaseOut}};
scale.BeginAnimation(ScaleTransform.ScaleXProperty,settle);scale.BeginAnimation(ScaleTransform.ScaleYProperty,settle);
}
}
internal void PaintPing(long? ping)
{
// A null ping is shown as 0.
Get<Run>("PingValue").Text=(ping??0).ToString(System.Globalization.CultureInfo.InvariantCulture);
PaintLocationPing(ping);
}
void PaintConnectionTime()
{
TimeSpan elapsed=connectedAt.HasValue?DateTimeOffset.UtcNow-connectedAt.Value:TimeSpan.Zero;
// Hours come from TotalHours, so 25 hours shows as "25:00:00" rather than wrapping.
Text("ConnectionTime",string.Format(System.Globalization.CultureInfo.InvariantCulture,"{0:00}:{1:00}:{2:00}",(int)elapsed.TotalHours,elapsed.Minutes,elapsed.Seconds));
}
void PaintLocationPing(long? ping)
{
locationPing=ping;Text("LocationPing",(ping??0).ToString(System.Globalization.CultureInfo.InvariantCulture)+" ms");PaintSignal(Get<StackPanel>("LocationSignal"),ping);
// Every registered picker callback receives the same ping value.
foreach(var update in pickerEntryPingUpdates)update(ping);
}
/// <summary>
/// When inactive, size and fade stay null, and BeginAnimation with null removes running animations,
/// stopping the pulse. When active, one cycle plays after `delay`: scale goes 1→1.33 over 1030 ms
/// and opacity goes 0→peak at 237 ms→0. With no repeat set and FillBehavior.Stop, the ring returns
/// to its base values afterwards.
/// </summary>
static void AnimatePulse(Border ring,bool active,int delay,double peak)
{
ScaleTransform scale=(ScaleTransform)ring.RenderTransform;
DoubleAnimationUsingKeyFrames size=null,fade=null;
if(active)
{
TimeSpan begin=TimeSpan.FromMilliseconds(delay);
KeyTime end=KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1030));
size=new DoubleAnimationUsingKeyFrames{BeginTime=begin,FillBehavior=FillBehavior.Stop};
size.KeyFrames.Add(new LinearDoubleKeyFrame(1,KeyTime.FromTimeSpan(TimeSpan.Zero)));
size.KeyFrames.Add(new SplineDoubleKeyFrame(1.330,end,new KeySpline(.22,.57,.34,1)));
fade=new DoubleAnimationUsingKeyFrames{BeginTime=begin,FillBehavior=FillBehavior.Stop};
fade.KeyFrames.Add(new LinearDoubleKeyFrame(0,KeyTime.FromTimeSpan(TimeSpan.Zero)));
fade.KeyFrames.Add(new LinearDoubleKeyFrame(peak,KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(237))));
fade.KeyFrames.Add(new LinearDoubleKeyFrame(0,end));
}
scale.BeginAnimation(ScaleTransform.ScaleXProperty,size);scale.BeginAnimation(ScaleTransform.ScaleYProperty,size);
ring.BeginAnimation(UIElement.OpacityProperty,fade);
}
}
}
