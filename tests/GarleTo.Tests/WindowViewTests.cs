/*
 * Checks the embedded Window.xaml against what the client code expects of it, parsing the markup
 * as plain XML rather than loading it. Each listed x:Name must occur exactly once, on an element
 * of the given type. Each listed style key must occur exactly once, with the given TargetType.
 * Four named elements must carry specific render transforms, and every StaticResource key used
 * must be defined in the same file. The markup must also wire no Click or Changed event handlers.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace GarleTo.Tests {
    public class WindowViewTests {
        // Every element and style the client looks up in Window.xaml, with the type that it casts to.
        const string Names = "AccessText:TextBlock ActivateButton:Button AdvancedButton:Button AdvancedPage:Grid ApplyRouting:Button AutoLocationIcon:Border AutoServer:Button " +
            "BottomNav:Border ButtonLogo:Path ChangeServer:Button CheckUpdate:Button ClientVersion:TextBlock CloseButton:Button CodeInput:TextBox ConnectButton:Button " +
            "ConnectionIntro:Border ConnectionTime:TextBlock CopyUserId:Button DemoBadge:Border DialMount:Grid GermanFlag:Grid Header:Grid HeaderLogo:Path HomeButton:Button " +
            "HomePage:Grid KeyCap:Border KeyFeedback:TextBlock LocationCity:TextBlock LocationCountry:TextBlock LocationPing:TextBlock LocationSignal:StackPanel MinButton:Button " +
            "NavSelection:Border PingValue:Run ProfileButton:Button ProfilePage:Grid ProfileSubscriptionActions:StackPanel PulseInner:Border PulseOuter:Border " +
            "ReferralsContent:StackPanel ReferralsScroll:ScrollViewer RoutingNote:TextBlock RuleEditor:StackPanel RuleFilter:TextBox RuleRows:StackPanel RuleScroll:ScrollViewer " +
            "RulesButton:Button RulesPage:Grid RxUnit:Run RxValue:Run SaveScreenshotButton:Button ScreenshotMessage:TextBlock ScreenshotResult:Popup ServerCards:UniformGrid " +
            "ServerPicker:Border ServerPickerFeedback:TextBlock ServiceToggles:StackPanel StateDot:Ellipse StatusNote:TextBlock StatusText:TextBlock SubscriptionContent:StackPanel " +
            "SubscriptionScroll:ScrollViewer TxUnit:Run TxValue:Run UpdateFeedback:TextBlock UsageText:TextBlock UserIdText:TextBlock WordmarkDot:Rectangle";
        /// <summary>
        /// Style keys paired with their TargetType, compared as literal attribute text, so a value
        /// written as an x:Type markup extension would not match.
        /// </summary>
        const string Styles = "AccountAction:Button AccountActionIcon:Border AccountCard:Border CheckoutChoice:RadioButton CheckoutPay:Button CheckoutSegment:RadioButton " +
            "CodeField:TextBox ControlButton:Button GoldButton:Button PickerButton:Button RuleSelect:ComboBox ServiceToggle:ToggleButton";
        /// <summary>
        /// The XAML language namespace, under which the x:Name and x:Key attributes are found.
        /// </summary>
        static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";

        [Fact]
        public void ViewHoldsEveryNamedElementAndStyleTheCodeLooksUp() {
            string text;
            using (Stream stream = typeof(ClientStore).Assembly.GetManifestResourceStream("Window.xaml")) using (var reader = new StreamReader(stream)) text = reader.ReadToEnd();
            XDocument view = XDocument.Parse(text);
            var elements = view.Descendants().ToList();
            // Assert.Single fails on zero or duplicate matches, so each lookup also proves the
            // name is unique in the file.
            XElement Named(string name) { return Assert.Single(elements, element => (string)element.Attribute(X + "Name") == name); }
            foreach (string[] pair in Names.Split(' ').Select(item => item.Split(':')))
                Assert.Equal(pair[1], Named(pair[0]).Name.LocalName);
            foreach (string[] pair in Styles.Split(' ').Select(item => item.Split(':'))) {
                XElement style = Assert.Single(elements, element => element.Name.LocalName == "Style" && (string)element.Attribute(X + "Key") == pair[0]);
                Assert.Equal(pair[1], (string)style.Attribute("TargetType"));
            }
            foreach (string name in new[] { "KeyCap", "PulseOuter", "PulseInner" })
                Assert.Equal("ScaleTransform", Named(name).Element(Named(name).Name + ".RenderTransform").Elements().Single().Name.LocalName);
            Assert.Equal("TranslateTransform", Named("NavSelection").Element(Named("NavSelection").Name + ".RenderTransform").Elements().Single().Name.LocalName);
            // Window.* children are property elements; the one remaining child, the window's
            // content, must be a Border.
            Assert.Equal("Border", view.Root.Elements().Single(element => !element.Name.LocalName.StartsWith("Window.")).Name.LocalName);

            var keys = elements.Select(element => (string)element.Attribute(X + "Key")).Where(key => key != null).ToList();
            // Only keys made of word characters are matched, and each one must be defined as an
            // x:Key by some element of this file, so a resource defined elsewhere fails.
            foreach (Match reference in Regex.Matches(text, "\\{StaticResource (\\w+)\\}"))
                Assert.Contains(reference.Groups[1].Value, keys);
            Assert.DoesNotContain(elements, element => element.Attributes().Any(attribute => attribute.Name.LocalName == "Click" || attribute.Name.LocalName.EndsWith("Changed")));
        }
    }
}
