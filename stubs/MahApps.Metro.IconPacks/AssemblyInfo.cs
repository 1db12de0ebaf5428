// Stand-in for the MahApps.Metro.IconPacks package: assembly attributes, including the XAML namespace
// that views use for the icon controls.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/iconpacks", "MahApps.Metro.IconPacks")]
