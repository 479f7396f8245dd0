/*
 * Builds the tray icon and its menu, turns window closing into hiding, moves the old personal site
 * lists into routing rules, and builds the local routing rule editor with its filtered list of
 * rule cards. Window close is only allowed once exitRequested is set, either by the tray exit item
 * or by session ending. Every change to the rule list goes through CommitRules, which saves and
 * rolls back to the previous array if the save fails. The editor has two modes set by EditRule:
 * add mode when editingRule is null, and edit mode otherwise. MountLocalRules must run before
 * EditRule or RenderRules, because they use the controls it creates.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Forms = System.Windows.Forms;

namespace GarleTo {
internal sealed partial class Desktop {
/// <summary>
/// editingRule is the rule loaded into the editor, compared by reference; null puts the editor in
/// add mode.
/// </summary>
private const long DemoEntryPing=38;readonly string directory;readonly ClientStore store;readonly ClientSettings settings;readonly LocalState local;readonly bool demo;readonly ActivationClient activation;readonly DialArtwork artwork;readonly DispatcherTimer metricsTimer;Forms.NotifyIcon trayIcon;Forms.ContextMenuStrip trayMenu;Icon trayArtwork;bool exitRequested;CancellationTokenSource pending;EngineSession session;DateTimeOffset nextProfileRefresh;DateTimeOffset nextEntryPing;Account account;bool activating,formatting,sampling;bool closed;ComboBox ruleType,rulePolicy;TextBox ruleValue;TextBlock ruleMessage;UniformGrid newRuleActions,editRuleActions;Button applyLocalRules;RoutingRule editingRule;
bool restoringRoute;string connectedNode;ServerNode connectedLocation;DesktopPage currentPage;GradientStop activationHighlight;string linkMessage;DateTimeOffset? connectedAt;TextBox referralLink;Button copyReferralLink;TextBlock referralLinkStatus;BitmapSource lastScreenshot;CancellationTokenSource pickerRequest;long? locationPing;PreviewPrices prices;PreviewPlan currentPlan;
TextBlock profileBalance,planLabel,planDiscount,planPrice,planBase,balanceNote,checkoutAccess,checkoutId,profileBalanceCaption,checkoutTitle;RadioButton selfChoice,giftChoice,walletChoice;StackPanel giftInputArea;TextBox giftRecipient;
void MountTray(){
string executable=Assembly.GetExecutingAssembly().Location;
trayMenu=new Forms.ContextMenuStrip();
trayMenu.Items.Add("Открыть R PROXY",null,(sender,args)=>ShowWindow());
if(!demo){
// Passing null applies launch at sign-in only on the first run of an installed copy; once
// startupConfigured is set, later mounts skip it.
var startup=new Forms.ToolStripMenuItem("Запускать с Windows");ConfigureStartup(executable,null);
// The check mark is re-read from the real setting each time the menu opens, so changes made
// outside the app show up.
trayMenu.Opening+=(sender,args)=>startup.Checked=ReadStartup(executable);
startup.Click+=(sender,args)=>{
// The new value is the opposite of the current check state; on failure the notice is owned by the
// window only while it is visible.
if(!ConfigureStartup(executable,!startup.Checked))BrandDialog.Notify(Window.IsVisible?Window:null,"R PROXY","Не удалось изменить автозапуск.");
};
trayMenu.Items.Add(startup);
}
trayMenu.Items.Add(new Forms.ToolStripSeparator());
trayMenu.Items.Add("Выход",null,(sender,args)=>ExitApplication());
using(Stream icon=Assembly.GetExecutingAssembly().GetManifestResourceStream("GARLETO.ico")) trayArtwork=new Icon(icon,32,32);
trayIcon=new Forms.NotifyIcon{Text=demo?"R PROXY · Демо":"R PROXY",Icon=trayArtwork,ContextMenuStrip=trayMenu,Visible=true};
trayIcon.MouseDoubleClick+=(sender,args)=>{if(args.Button==Forms.MouseButtons.Left)ShowWindow();};
// Closing is turned into hiding, and SessionEnding sets exitRequested so that logoff or shutdown
// is not blocked by that.
Window.Closing+=HideWindowOnClose;
Application.Current.SessionEnding+=OnSessionEnding;
}
bool ConfigureStartup(string executable,bool? enabled){
// A null argument means apply the default: it does nothing if already configured or not installed,
// and otherwise enables. Any successful call marks the setting as configured and saves it; the
// result of TrySave is ignored.
try{if(!enabled.HasValue&&(local.startupConfigured||!WindowsShell.IsInstalled(directory)))return true;WindowsShell.SetLaunchAtSignIn(executable,enabled??true);local.startupConfigured=true;TrySave();return true;}
catch(IOException){return false;}catch(UnauthorizedAccessException){return false;}catch(SecurityException){return false;}
}
static bool ReadStartup(string executable){
// On the same errors the setting reads as off, so the menu item shows unchecked.
try{return WindowsShell.LaunchAtSignIn(executable);}catch(IOException){return false;}catch(UnauthorizedAccessException){return false;}catch(SecurityException){return false;}
}
void HideWindowOnClose(object sender,System.ComponentModel.CancelEventArgs args){
if(exitRequested)return;
args.Cancel=true;
// The hide is deferred through the dispatcher and re-checks closed and exitRequested, since either
// can change before it runs; the server picker is closed before hiding.
Window.Dispatcher.BeginInvoke((Action)(()=>{if(closed||exitRequested)return;CloseServerPicker(false);Window.Hide();}));
}
void OnSessionEnding(object sender,SessionEndingCancelEventArgs args){exitRequested=true;}
internal void ShowWindow(){
if(closed)return;
if(!Window.IsVisible)Window.Show();
if(Window.WindowState==WindowState.Minimized)Window.WindowState=WindowState.Normal;
Window.Activate();
}
/// <summary>
/// The flag must be set before Close, or HideWindowOnClose would cancel the close and only hide the
/// window.
/// </summary>
void ExitApplication(){exitRequested=true;Window.Close();}
void ReleaseTray(){
// Only SessionEnding is unhooked here; the Closing handler stays attached.
Application.Current.SessionEnding-=OnSessionEnding;
trayIcon.Dispose();trayMenu.Dispose();trayArtwork.Dispose();
}
void ImportPersonalSites(){
var rules=local.routingRules.ToList();
// Direct sites become DOMAIN-SUFFIX rules with DIRECT, and VPN sites become DOMAIN-SUFFIX rules
// with "R VPN"; entries that Parse rejects come back as null and are skipped below.
var imported=local.sites.Keys.Select(domain=>RoutingRule.Parse("DOMAIN-SUFFIX",domain,"DIRECT")).Concat(local.vpnSites.Select(domain=>RoutingRule.Parse("DOMAIN-SUFFIX",domain,"R VPN"))).ToArray();
// at counts the inserted rules, so the imported ones keep their order at the top. For example,
// existing [A,B] plus imports X,Y gives [X,Y,A,B].
int at=0;
foreach(var rule in imported){
if(rule==null)continue;
// Duplicates are found by exact Line comparison, which is case-sensitive, unlike the
// case-insensitive check in SaveRule.
if(!rules.Any(existing=>existing.Line==rule.Line)){
if(rules.Count>=RoutingRule.Limit)continue;
rules.Insert(at++,rule);
}
// The action decides which old list the domain is removed from. A duplicate is still removed,
// because an equal rule already exists.
if(rule.action=="DIRECT")local.sites.Remove(rule.value);else local.vpnSites=local.vpnSites.Where(domain=>domain!=rule.value).ToArray();
}
// Only in-memory state changes here; this method does not save.
local.routingRules=rules.ToArray();
}
void MountLocalRules(){
var root=Get<StackPanel>("RuleEditor");
var heading=new TextBlock{Text="Редактировать правила",FontWeight=FontWeights.Bold,Margin=new Thickness(0,0,0,9)};
root.Children.Add(heading);
var fields=new Grid();
fields.ColumnDefinitions.Add(new ColumnDefinition());
fields.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(7)});
fields.ColumnDefinitions.Add(new ColumnDefinition());
ruleType=RuleSelect(new[]{"DOMAIN","DOMAIN-SUFFIX","PROCESS-NAME","IP-CIDR","NETWORK","GEOIP","GEOSITE"});
// "VPN" is only the display name; SaveRule stores it as "R VPN".
rulePolicy=RuleSelect(new[]{"DIRECT","VPN","REJECT"});
fields.Children.Add(RuleField("Тип правила",ruleType));
var policy=RuleField("Политика прокси",rulePolicy);Grid.SetColumn(policy,2);
fields.Children.Add(policy);
root.Children.Add(fields);
ruleValue=new TextBox{Height=35,MaxLength=512,FontWeight=FontWeights.Normal,FontSize=13,Style=(Style)Window.Resources["CodeField"]};
var value=RuleField("Содержимое правила",ruleValue);value.Margin=new Thickness(0,9,0,9);
root.Children.Add(value);
// The example value for the chosen type becomes the value field's accessibility help text.
ruleType.SelectionChanged+=(s,e)=>AutomationProperties.SetHelpText(ruleValue,RuleHint(ruleType.SelectedItem as string));
newRuleActions=new UniformGrid{Columns=2};
var insert=RuleButton("Добавить в начало",()=>SaveRule(true),true);insert.Margin=new Thickness(0,0,3,0);newRuleActions.Children.Add(insert);
var append=RuleButton("Добавить в конец",()=>SaveRule(false),true);append.Margin=new Thickness(4,0,0,0);newRuleActions.Children.Add(append);
root.Children.Add(newRuleActions);
editRuleActions=new UniformGrid{Columns=2};
// Save passes false, but in edit mode the rule is replaced in place, so the flag has no effect on
// position.
editRuleActions.Children.Add(RuleButton("Сохранить",()=>SaveRule(false),true));
editRuleActions.Children.Add(RuleButton("Отмена",()=>EditRule(null),false));
root.Children.Add(editRuleActions);
ruleMessage=new TextBlock{FontSize=11,Margin=new Thickness(0,5,0,0),TextWrapping=TextWrapping.Wrap,Visibility=Visibility.Collapsed};
ruleMessage.SetResourceReference(TextBlock.ForegroundProperty,"Muted");
AutomationProperties.SetLiveSetting(ruleMessage,AutomationLiveSetting.Polite);
root.Children.Add(ruleMessage);
// The button starts collapsed, and clicking it calls ApplyRules.
applyLocalRules=RuleButton("Применить сейчас",null,false);
applyLocalRules.Visibility=Visibility.Collapsed;
applyLocalRules.Click+=(sender,args)=>ApplyRules();
root.Children.Add(applyLocalRules);
var filter=Get<TextBox>("RuleFilter");
filter.FontWeight=FontWeights.Normal;
AutomationProperties.SetHelpText(filter,"Поиск по правилам");
// The list is rebuilt on every change to the filter text.
filter.TextChanged+=(sender,args)=>RenderRules();
// Starts in add mode, which also draws the rule list for the first time.
EditRule(null);
}
ComboBox RuleSelect(string[] values){
return new ComboBox{ItemsSource=values,Height=35,Style=(Style)Window.Resources["RuleSelect"],FontSize=13};
}
StackPanel RuleField(string name,Control control){
var panel=new StackPanel();
var text=PickerText(name,"Muted",12,false);text.Margin=new Thickness(0,0,0,4);panel.Children.Add(text);
panel.Children.Add(control);
// The field label also becomes the control's accessibility name.
AutomationProperties.SetName(control,name);
return panel;
}
Button RuleButton(string label,Action click,bool gold){
var button=new Button{Content=label,Style=(Style)Window.Resources[gold?"GoldButton":"ControlButton"],FontWeight=FontWeights.Normal,FontSize=12,Height=36,Padding=new Thickness(5,0,5,0),BorderThickness=new Thickness(0)};
AutomationProperties.SetName(button,label);if(click!=null)button.Click+=(sender,args)=>click();
return button;
}
static string RuleHint(string type){
// DOMAIN, DOMAIN-SUFFIX and any type not listed here fall to the domain example.
switch(type){case "PROCESS-NAME":return "chrome.exe";case "IP-CIDR":return "192.168.1.0/24";case "NETWORK":return "tcp";case "GEOIP":return "RU или LAN";case "GEOSITE":return "category-ru";default:return "example.org";}
}
void EditRule(RoutingRule rule){
editingRule=rule;
// A rule whose type is not offered, such as MATCH, gets that type appended to the choices so it
// can be selected; the added item stays for later edits.
if(rule!=null&&!ruleType.Items.Contains(rule.type))ruleType.ItemsSource=((string[])ruleType.ItemsSource).Concat(new[]{rule.type}).ToArray();
// The check uses the display name, so "R VPN" maps to the existing "VPN" item and is not appended.
if(rule!=null&&!rulePolicy.Items.Contains(ShowPolicy(rule.action)))rulePolicy.ItemsSource=((string[])rulePolicy.ItemsSource).Concat(new[]{rule.action}).ToArray();
ruleType.SelectedItem=rule==null?"DOMAIN":rule.type;
rulePolicy.SelectedItem=rule==null?"DIRECT":ShowPolicy(rule.action);
ruleValue.Text=rule==null?"":rule.value;
// MATCH rules have no value to edit, so the field is disabled for them.
ruleValue.IsEnabled=rule==null||rule.type!="MATCH";
newRuleActions.Visibility=rule==null?Visibility.Visible:Visibility.Collapsed;
editRuleActions.Visibility=rule==null?Visibility.Collapsed:Visibility.Visible;
RenderRules();
}
static string ShowPolicy(string value){return value=="R VPN"?"VPN":value;}
void ShowRuleMessage(string message){ruleMessage.Text=message;ruleMessage.Visibility=string.IsNullOrEmpty(message)?Visibility.Collapsed:Visibility.Visible;}
void SaveRule(bool first){
string type=(string)ruleType.SelectedItem;string action=(string)rulePolicy.SelectedItem;string value=ruleValue.Text.Trim();
// A pasted URL in a domain rule is reduced to its domain before parsing.
if(type=="DOMAIN"||type=="DOMAIN-SUFFIX"){if(value.Contains("://"))value=SiteDomain(value);}
var rule=RoutingRule.Parse(type,value,action=="VPN"?"R VPN":action);
if(rule==null){ShowRuleMessage("Проверьте содержимое. Пример: "+RuleHint(type));return;}
// The comparison ignores case and skips the rule being edited, so saving an unchanged rule is not
// reported as a duplicate.
if(local.routingRules.Any(item=>!ReferenceEquals(item,editingRule)&&string.Equals(item.Line,rule.Line,StringComparison.OrdinalIgnoreCase))){ShowRuleMessage("Такое правило уже есть.");return;}
var rules=local.routingRules.ToList();bool existing=editingRule!=null;
// An edited rule keeps its position in the list.
if(existing)rules[rules.IndexOf(editingRule)]=rule;
else{if(rules.Count>=RoutingRule.Limit){ShowRuleMessage("В списке может быть до 100 правил.");return;}rules.Insert(first?0:rules.Count,rule);}
if(!CommitRules(rules.ToArray(),existing?"Правило обновлено.":"Правило добавлено."))return;
// After success the editor returns to add mode, and the list scrolls to where the new rule was
// placed.
EditRule(null);if(!existing){var scroll=Get<ScrollViewer>("RuleScroll");if(first)scroll.ScrollToTop();else scroll.ScrollToBottom();}
}
bool CommitRules(RoutingRule[] rules,string message){
// The old array is kept so that a failed save leaves the list unchanged; a false result tells
// callers to skip their follow-up steps.
var before=local.routingRules;local.routingRules=rules;
if(!TrySave()){local.routingRules=before;ShowRuleMessage("Не удалось сохранить правила.");return false;}
ShowRuleMessage(message);PaintRoutingNote();
return true;
}
void RenderRules(){
var rows=Get<StackPanel>("RuleRows");
string query=Get<TextBox>("RuleFilter").Text.Trim();
rows.Children.Clear();
for(int i=0;i<local.routingRules.Length;i++){
var rule=local.routingRules[i];
// The query is matched case-insensitively against value, type and displayed policy; an empty query
// matches every rule, since IndexOf of "" is 0.
if((rule.value+" "+rule.type+" "+ShowPolicy(rule.action)).IndexOf(query,StringComparison.OrdinalIgnoreCase)<0)continue;
// The rule being edited is found by reference and drawn with the Brand background and no border
// brush.
bool selected=ReferenceEquals(rule,editingRule);
var card=new Border{CornerRadius=new CornerRadius(12),Padding=new Thickness(12,8,8,8),Margin=new Thickness(0,0,0,8),MinHeight=60,BorderThickness=new Thickness(1)};
card.SetResourceReference(Border.BackgroundProperty,selected?"Brand":"Panel");
if(!selected)card.SetResourceReference(Border.BorderBrushProperty,"Line");
var line=new DockPanel();
var buttons=new StackPanel{Orientation=Orientation.Horizontal,VerticalAlignment=VerticalAlignment.Center};
DockPanel.SetDock(buttons,Dock.Right);
buttons.Children.Add(RuleIcon("Редактировать "+rule.value,LucideIcons.Edit,()=>{ShowRuleMessage("");EditRule(rule);ruleValue.Focus();},selected,true));
// i is one variable shared by the whole loop, so each move handler needs its own copy of the
// index.
int position=i;
// Up is disabled on the first card and down on the last.
buttons.Children.Add(RuleIcon("Выше: "+rule.value,LucideIcons.Up,()=>MoveRule(position,-1),selected,i>0));
buttons.Children.Add(RuleIcon("Ниже: "+rule.value,LucideIcons.Down,()=>MoveRule(position,1),selected,i+1<local.routingRules.Length));
// The rule is removed by reference. If it was the rule being edited, the editor is reset, which
// also redraws the list; otherwise the list is simply redrawn.
buttons.Children.Add(RuleIcon("Удалить "+rule.value,LucideIcons.Trash,()=>{if(!CommitRules(local.routingRules.Where(item=>!ReferenceEquals(item,rule)).ToArray(),"Правило удалено."))return;if(ReferenceEquals(editingRule,rule))EditRule(null);else RenderRules();},selected,true));
line.Children.Add(buttons);
var text=new StackPanel{VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(0,0,8,0)};
// An empty value, as in a catch-all rule, is shown with an all-connections label instead.
var target=PickerText(rule.value.Length==0?"Все соединения":rule.value,selected?"Ink":"Text",13,true);target.TextTrimming=TextTrimming.CharacterEllipsis;text.Children.Add(target);
var kind=PickerText(rule.type+" · ",selected?"Ink":"Muted",11,false);kind.Margin=new Thickness(0,3,0,0);
// The policy color is Ink when selected, TrafficDown for DIRECT, Error for any REJECT variant, and
// Accent otherwise.
var action=new Run(ShowPolicy(rule.action));action.SetResourceReference(TextElement.ForegroundProperty,selected?"Ink":rule.action=="DIRECT"?"TrafficDown":rule.action.StartsWith("REJECT")?"Error":"Accent");
kind.Inlines.Add(action);text.Children.Add(kind);line.Children.Add(text);
card.Child=line;
rows.Children.Add(card);
}
// The placeholder tells an unmatched filter apart from an empty list.
if(rows.Children.Count==0)rows.Children.Add(PickerText(query.Length>0?"По этому запросу ничего не найдено.":"Список правил пуст.","Muted",12,false));
}
}
}
