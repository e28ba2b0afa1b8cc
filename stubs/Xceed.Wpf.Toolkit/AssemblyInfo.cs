// Stand-in for the Xceed WPF Toolkit (Xceed.Wpf.Toolkit.dll): maps its XAML namespace to the
// stand-in's controls and points WPF at Themes/Generic.xaml for their default templates.
using System.Windows;
using System.Windows.Markup;

[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]
