/*
 * Builds small modal dialogs whose colors come from the owner window's resources, with fixed
 * colors used when there is no owner or no matching resource. Confirm and Progress both start from
 * Create. Create makes a borderless rounded window whose body stack already holds a title row with
 * a close button and the message. Each caller then appends its own controls below that. Buttons
 * get a hand-built template, so their colors come from the button's own properties.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shell;

namespace GarleTo
{
    static class BrandDialog
    {
        static Brush Paint(string value){return new SolidColorBrush((Color)ColorConverter.ConvertFromString(value));}
        internal static bool Confirm(Window owner,string title,string message,string primary,string secondary)
        {
            // Create hands back the body panel through the out parameter, so everything added
            // below lands under the title and message.
            StackPanel body;var window=Create(owner,title,message,out body);
            var actions=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=System.Windows.HorizontalAlignment.Right,Margin=new Thickness(0,17,0,0)};
            // A null secondary label gives a single-button dialog; IsCancel lets Escape close it
            // with a false result.
            if(secondary!=null){var cancel=Button(secondary,false,owner);cancel.IsCancel=true;cancel.Margin=new Thickness(0,0,8,0);actions.Children.Add(cancel);}
            var button=Button(primary,true,owner);
            // Setting DialogResult to true also closes the modal window, which ends ShowDialog.
            button.IsDefault=true;button.Click+=delegate{window.DialogResult=true;};
            actions.Children.Add(button);body.Children.Add(actions);
            // ShowDialog returns a nullable bool, and the × button or Escape leave it false or
            // null; both count as not confirmed.
            return window.ShowDialog()==true;
        }
        internal static void Notify(Window owner,string title,string message){Confirm(owner,title,message,"Понятно",null);}
        /// <summary>
        /// Returns the window without showing it, so the caller chooses how to show it and must
        /// close it when the work ends; the bar is indeterminate and shows no percentage.
        /// </summary>
        internal static Window Progress(Window owner,string title,string message)
        {
            StackPanel body;var window=Create(owner,title,message,out body);
            body.Children.Add(new ProgressBar{Height=6,IsIndeterminate=true,Margin=new Thickness(0,12,0,0),Foreground=Paint("#FED215"),
                Background=Surface(owner,"Inset","#191919"),BorderThickness=new Thickness(0)});
            return window;
        }
        static Window Create(Window owner,string title,string message,out StackPanel body)
        {
            body=new StackPanel();
            var window=new Window
            {
                Owner=owner,Title=title,Width=400,SizeToContent=SizeToContent.Height,
                WindowStyle=WindowStyle.None,ResizeMode=ResizeMode.NoResize,ShowInTaskbar=false,
                WindowStartupLocation=owner==null?WindowStartupLocation.CenterScreen:WindowStartupLocation.CenterOwner,
                Background=Surface(owner,"Panel","#252524"),Foreground=Surface(owner,"Text","#F2F1EA"),
                FontFamily=owner==null?new FontFamily("Segoe UI"):owner.FontFamily
            };
            if(owner!=null)window.Icon=owner.Icon;
            // CaptionHeight 0 together with WindowStyle None removes the native title bar, leaving
            // the custom × button as the visible close control.
            WindowChrome.SetWindowChrome(window,new WindowChrome{CaptionHeight=0,ResizeBorderThickness=new Thickness(0),GlassFrameThickness=new Thickness(0),CornerRadius=new CornerRadius(16)});
            // Repeats the window background and the 16-unit radius so the content fills the
            // chrome's rounded shape.
            window.Content=new Border{Background=window.Background,BorderBrush=Surface(owner,"Line","#41403B"),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(16),Padding=new Thickness(18),
                Child=body};
            var titleBar=new DockPanel();
            var closeButton=Button("×",false,owner);closeButton.Padding=new Thickness(6,1,6,1);closeButton.ToolTip="Закрыть";
            closeButton.Click+=delegate{window.Close();};
            DockPanel.SetDock(closeButton,Dock.Right);titleBar.Children.Add(closeButton);
            titleBar.Children.Add(new TextBlock{Text=title,FontWeight=FontWeights.Bold,FontSize=18,TextWrapping=TextWrapping.Wrap,VerticalAlignment=VerticalAlignment.Center});
            body.Children.Add(titleBar);
            body.Children.Add(new TextBlock{Text=message,Foreground=Surface(owner,"Muted","#AAA9A1"),TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,10,0,0)});
            return window;
        }
        /// <summary>
        /// A missing owner, a missing key or a value that is not a Brush all fall back to the
        /// parsed fallback color.
        /// </summary>
        static Brush Surface(Window owner,string key,string fallback)
        {
            var brush=owner==null?null:owner.TryFindResource(key) as Brush;
            if(brush==null)brush=Paint(fallback);
            return brush;
        }

        static Button Button(string label,bool primary,Window owner)
        {
            var button=new Button{Content=label,Padding=new Thickness(12,7,12,7),FontWeight=FontWeights.SemiBold,
                Background=primary?Paint("#FED215"):Surface(owner,"Inset","#191919"),
                Foreground=primary?Paint("#211B0F"):Surface(owner,"Text","#F2F1EA"),
                BorderBrush=primary?Paint("#FED215"):Surface(owner,"Line","#41403B"),BorderThickness=new Thickness(1)};
            // The border is named so the hover trigger below can target it.
            var border=new System.Windows.FrameworkElementFactory(typeof(Border),"Shell");
            border.SetValue(Border.CornerRadiusProperty,new CornerRadius(8));
            // Binding these four properties to the templated button makes the colors, border and
            // padding set above show through the custom template.
            foreach(var property in new[]{Border.BackgroundProperty,Border.BorderBrushProperty,Border.BorderThicknessProperty,Border.PaddingProperty})
                border.SetBinding(property,new System.Windows.Data.Binding(property.Name){RelativeSource=System.Windows.Data.RelativeSource.TemplatedParent});
            var content=new System.Windows.FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(ContentPresenter.HorizontalAlignmentProperty,System.Windows.HorizontalAlignment.Center);
            content.SetValue(ContentPresenter.VerticalAlignmentProperty,VerticalAlignment.Center);
            border.AppendChild(content);
            var template=new ControlTemplate(typeof(Button)){VisualTree=border};
            // While the pointer is over the button, the named border drops to 0.84 opacity.
            var hover=new Trigger{Property=UIElement.IsMouseOverProperty,Value=true};
            hover.Setters.Add(new Setter(Border.OpacityProperty,0.84,"Shell"));
            template.Triggers.Add(hover);
            button.Template=template;
            return button;
        }
    }
}
