using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.XamlTypeInfo;
using Microsoft.Windows.ApplicationModel.DynamicDependency;

namespace LandeVio.Launcher.WinUI;

/// <summary>
/// What the XAML compiler would generate from App.xaml, written by hand because no XAML compiler
/// runs for this project: the entry point, the merged control resources and the metadata
/// provider that lets those resources resolve the WinUI control types.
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
    private readonly XamlControlsXamlMetaDataProvider controlsMetadata = new();

    private void InitializeComponent()
    {
        Resources.MergedDictionaries.Add(new XamlControlsResources());
    }

    public IXamlType GetXamlType(Type type) => controlsMetadata.GetXamlType(type);

    public IXamlType GetXamlType(string fullName) => controlsMetadata.GetXamlType(fullName);

    public XmlnsDefinition[] GetXmlnsDefinitions() => controlsMetadata.GetXmlnsDefinitions();
}
