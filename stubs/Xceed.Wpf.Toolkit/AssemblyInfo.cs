// Stand-in for the Extended WPF Toolkit's up-down controls: maps the toolkit's XAML namespace onto this library.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]
