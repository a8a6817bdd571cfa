using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.Windows.ApplicationModel.DynamicDependency;
using LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo;

namespace LandeVio.App.WinUI;

/// <summary>
/// What the XAML compiler would generate from App.xaml, written by hand because no XAML compiler
/// runs for this project: the entry point, the merged control resources with the window's
/// brushes, and the metadata provider that serves the first commit's XamlTypeInfo.
/// </summary>
public static class Program
{
    [STAThread]
    private static void Main()
    {
        WinRT.ComWrappersSupport.InitializeComWrappers();
        // An unpackaged start binds to the installed Windows App Runtime 1.8 first.
        Bootstrap.TryInitialize(0x00010008, out _);
        Microsoft.UI.Xaml.Application.Start(callback =>
        {
            SynchronizationContext.SetSynchronizationContext(new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            _ = new App();
        });
    }
}

public partial class App : IXamlMetadataProvider
{
    private readonly XamlTypeInfoProvider typeInfo = new();

    /// <summary>
    /// App.xaml merged the WinUI control resources and held the brushes the window asks for by
    /// key (LandeVioTextBrush …).
    /// </summary>
    private void InitializeComponent()
    {
        Resources.MergedDictionaries.Add(new XamlControlsResources());
        foreach (var (key, color) in new (string, uint)[]
        {
            ("LandeVioTextBrush", 0xFF111827), ("LandeVioMutedTextBrush", 0xFF4B5563), ("LandeVioAccentBrush", 0xFF2563EB),
            ("LandeVioAccentDarkBrush", 0xFF1E40AF), ("LandeVioBorderBrush", 0xFFD1D5DB), ("LandeVioDangerBrush", 0xFFB91C1C),
            ("LandeVioWarnBrush", 0xFFB45309), ("LandeVioSuccessBrush", 0xFF047857), ("LandeVioInfoBrush", 0xFF0369A1),
            ("LandeVioSurfaceBrush", 0xFFFFFFFF), ("LandeVioSurfaceSoftBrush", 0xFFF3F4F6), ("LandeVioPillBrush", 0xFFE0E7FF)
        })
        {
            Resources[key] = new SolidColorBrush(Windows.UI.Color.FromArgb((byte)(color >> 24), (byte)(color >> 16), (byte)(color >> 8), (byte)color));
        }
    }

    public IXamlType GetXamlType(Type type) => typeInfo.GetXamlTypeByType(type);

    public IXamlType GetXamlType(string fullName) => typeInfo.GetXamlTypeByName(fullName);

    public XmlnsDefinition[] GetXmlnsDefinitions() => Array.Empty<XmlnsDefinition>();
}
