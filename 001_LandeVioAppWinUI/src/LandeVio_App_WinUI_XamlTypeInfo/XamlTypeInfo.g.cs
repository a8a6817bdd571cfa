#pragma warning disable 1591

namespace LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo
{
    partial class XamlTypeInfoProvider
    {
        private global::Microsoft.UI.Xaml.Markup.IXamlType CreateXamlType(int typeIndex)
        {
            global::Microsoft.UI.Xaml.Markup.IXamlType xamlType = null;
            string typeName = _typeNameTable[typeIndex];
            global::System.Type userType = _typeTable[typeIndex];

            switch (typeIndex)
            {

            case 0: // Microsoft.UI.Xaml.Controls.XamlControlsResources
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.ResourceDictionary"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).Activator = Activate_0_XamlControlsResources;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_0_XamlControlsResources;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).DictionaryAdd = MapAdd_0_XamlControlsResources;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("UseCompactResources");
            }
            break;

            case 1:
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
            }
            break;

            case 2:
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
            }
            break;

            case 3:
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
            }
            break;

            case 4: // Microsoft.UI.Xaml.Controls.ProgressRing
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).Activator = Activate_4_ProgressRing;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_4_ProgressRing;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("IsActive");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("IsIndeterminate");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Maximum");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Minimum");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("TemplateSettings");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Value");
            }
            break;

            case 5:
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
            }
            break;

            case 6:
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
            }
            break;

            case 7: // ProgressRingTemplateSettings
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_7_ProgressRingTemplateSettings;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
            }
            break;

            case 8:
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
            }
            break;

            case 9: // Microsoft.UI.Xaml.Controls.ProgressBar
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Primitives.RangeBase"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).Activator = Activate_9_ProgressBar;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_9_ProgressBar;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("IsIndeterminate");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ShowError");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ShowPaused");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("TemplateSettings");
            }
            break;

            case 10:
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
            }
            break;

            case 11: // ProgressBarTemplateSettings
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_11_ProgressBarTemplateSettings;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
            }
            break;

            case 12: // LandeVio.App.WinUI.MainWindow
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Window"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_12_MainWindow;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ProductCategories");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("DashboardMetrics");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("DashboardRecentSales");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("DashboardLowStock");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("CatalogRows");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("CartRows");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("InventoryRows");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ReportRows");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("AnalyticsRows");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("CompareRows");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("AnalyticsCards");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("MonthlySalesRows");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ProductSalesRows");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("SupplierSalesRows");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ExpiryRiskRows");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("CompareMetricRows");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("SupplierRows");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("SupplierItemRows");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("PurchaseRows");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("AuditRows");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("SpecialOperationRows");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("CashierAnalyticsRows");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ActiveCashierRows");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("NavItems");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ProductCatalogRows");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("SalesHistoryRows");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("CustomerRows");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("FinanceEntryRows");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("CustomerDebtRows");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("SupplierPayableRows");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("TransferRows");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("StockLocationRows");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ExpiringSoonRows");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
            }
            break;

            case 13:
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
            }
            break;

            case 14: // ObservableCollection<string>
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Collections.ObjectModel.Collection`1<String>"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_14_ObservableCollection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).CollectionAdd = VectorAdd_14_ObservableCollection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
            }
            break;

            case 15: // Collection<string>
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).Activator = Activate_15_Collection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_15_Collection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).CollectionAdd = VectorAdd_15_Collection;
            }
            break;

            case 16:
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
            }
            break;

            case 17: // ObservableCollection<DashboardMetricRow>
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Collections.ObjectModel.Collection`1<LandeVio.App.WinUI.DashboardMetricRow>"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_17_ObservableCollection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).CollectionAdd = VectorAdd_17_ObservableCollection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
            }
            break;

            case 18: // Collection<DashboardMetricRow>
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).Activator = Activate_18_Collection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_18_Collection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).CollectionAdd = VectorAdd_18_Collection;
            }
            break;

            case 19: // LandeVio.App.WinUI.DashboardMetricRow
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_19_DashboardMetricRow;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Title");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Value");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Detail");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Kind");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
            }
            break;

            case 20: // ObservableCollection<DashboardTableRow>
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Collections.ObjectModel.Collection`1<LandeVio.App.WinUI.DashboardTableRow>"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_20_ObservableCollection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).CollectionAdd = VectorAdd_20_ObservableCollection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
            }
            break;

            case 21: // Collection<DashboardTableRow>
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).Activator = Activate_21_Collection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_21_Collection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).CollectionAdd = VectorAdd_21_Collection;
            }
            break;

            case 22: // LandeVio.App.WinUI.DashboardTableRow
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_22_DashboardTableRow;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("First");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Second");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Third");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Fourth");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
            }
            break;

            case 23: // ObservableCollection<ProductRow>
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Collections.ObjectModel.Collection`1<LandeVio.App.WinUI.ProductRow>"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_23_ObservableCollection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).CollectionAdd = VectorAdd_23_ObservableCollection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
            }
            break;

            case 24: // Collection<ProductRow>
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).Activator = Activate_24_Collection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_24_Collection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).CollectionAdd = VectorAdd_24_Collection;
            }
            break;

            case 25: // LandeVio.App.WinUI.ProductRow
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_25_ProductRow;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Product");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Name");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Category");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ThumbnailText");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ManufacturerText");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("StockText");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("IsWarehouse");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("LocationText");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("LocationVisibility");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("CardBackground");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("CardBorder");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("IsFavorite");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("FavoriteGlyph");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("HasImage");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ImageVisibility");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ThumbnailVisibility");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ImageSource");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("PriceText");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
            }
            break;

            case 26: // Product
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_26_Product;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
            }
            break;

            case 27:
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
            }
            break;

            case 28:
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
            }
            break;

            case 29:
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
            }
            break;

            case 30: // ObservableCollection<CartRow>
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Collections.ObjectModel.Collection`1<LandeVio.App.WinUI.CartRow>"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_30_ObservableCollection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).CollectionAdd = VectorAdd_30_ObservableCollection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
            }
            break;

            case 31: // Collection<CartRow>
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).Activator = Activate_31_Collection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_31_Collection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).CollectionAdd = VectorAdd_31_Collection;
            }
            break;

            case 32: // LandeVio.App.WinUI.CartRow
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_32_CartRow;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Line");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Name");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("QuantityText");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("QuantityValueText");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("UnitPriceText");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("KindText");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("TotalText");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
            }
            break;

            case 33: // SaleLine
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_33_SaleLine;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
            }
            break;

            case 34: // ObservableCollection<InventoryRow>
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Collections.ObjectModel.Collection`1<LandeVio.App.WinUI.InventoryRow>"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_34_ObservableCollection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).CollectionAdd = VectorAdd_34_ObservableCollection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
            }
            break;

            case 35: // Collection<InventoryRow>
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).Activator = Activate_35_Collection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_35_Collection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).CollectionAdd = VectorAdd_35_Collection;
            }
            break;

            case 36: // LandeVio.App.WinUI.InventoryRow
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_36_InventoryRow;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Lot");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Product");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ProductName");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Batch");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Expiration");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Quantity");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Measurements");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
            }
            break;

            case 37: // InventoryLot
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_37_InventoryLot;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
            }
            break;

            case 38: // ObservableCollection<AnalyticsCardRow>
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Collections.ObjectModel.Collection`1<LandeVio.App.WinUI.AnalyticsCardRow>"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_38_ObservableCollection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).CollectionAdd = VectorAdd_38_ObservableCollection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
            }
            break;

            case 39: // Collection<AnalyticsCardRow>
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).Activator = Activate_39_Collection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_39_Collection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).CollectionAdd = VectorAdd_39_Collection;
            }
            break;

            case 40: // LandeVio.App.WinUI.AnalyticsCardRow
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_40_AnalyticsCardRow;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Title");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Value");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Detail");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
            }
            break;

            case 41: // ObservableCollection<MetricBarRow>
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Collections.ObjectModel.Collection`1<LandeVio.App.WinUI.MetricBarRow>"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_41_ObservableCollection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).CollectionAdd = VectorAdd_41_ObservableCollection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
            }
            break;

            case 42: // Collection<MetricBarRow>
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).Activator = Activate_42_Collection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_42_Collection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).CollectionAdd = VectorAdd_42_Collection;
            }
            break;

            case 43: // LandeVio.App.WinUI.MetricBarRow
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_43_MetricBarRow;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Label");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ValueText");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Percent");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("DetailText");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
            }
            break;

            case 44: // ObservableCollection<ComparisonMetricRow>
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Collections.ObjectModel.Collection`1<LandeVio.App.WinUI.ComparisonMetricRow>"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_44_ObservableCollection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).CollectionAdd = VectorAdd_44_ObservableCollection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
            }
            break;

            case 45: // Collection<ComparisonMetricRow>
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).Activator = Activate_45_Collection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_45_Collection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).CollectionAdd = VectorAdd_45_Collection;
            }
            break;

            case 46: // LandeVio.App.WinUI.ComparisonMetricRow
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_46_ComparisonMetricRow;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Metric");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("FirstLabel");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("SecondLabel");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("FirstValue");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("SecondValue");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("WinnerText");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("FirstPercent");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("SecondPercent");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Recommendation");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
            }
            break;

            case 47: // ObservableCollection<SupplierRow>
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Collections.ObjectModel.Collection`1<LandeVio.App.WinUI.SupplierRow>"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_47_ObservableCollection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).CollectionAdd = VectorAdd_47_ObservableCollection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
            }
            break;

            case 48: // Collection<SupplierRow>
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).Activator = Activate_48_Collection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_48_Collection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).CollectionAdd = VectorAdd_48_Collection;
            }
            break;

            case 49: // LandeVio.App.WinUI.SupplierRow
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_49_SupplierRow;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Supplier");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Name");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("DetailText");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("DisplayText");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
            }
            break;

            case 50: // Supplier
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_50_Supplier;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
            }
            break;

            case 51: // ObservableCollection<SupplierItemRow>
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Collections.ObjectModel.Collection`1<LandeVio.App.WinUI.SupplierItemRow>"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_51_ObservableCollection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).CollectionAdd = VectorAdd_51_ObservableCollection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
            }
            break;

            case 52: // Collection<SupplierItemRow>
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).Activator = Activate_52_Collection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_52_Collection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).CollectionAdd = VectorAdd_52_Collection;
            }
            break;

            case 53: // LandeVio.App.WinUI.SupplierItemRow
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_53_SupplierItemRow;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Supplier");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Item");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ProductName");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("SupplierName");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("PurchasePriceText");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("DisplayText");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
            }
            break;

            case 54: // SupplierCatalogItem
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_54_SupplierCatalogItem;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
            }
            break;

            case 55: // ObservableCollection<PurchaseRow>
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Collections.ObjectModel.Collection`1<LandeVio.App.WinUI.PurchaseRow>"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_55_ObservableCollection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).CollectionAdd = VectorAdd_55_ObservableCollection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
            }
            break;

            case 56: // Collection<PurchaseRow>
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).Activator = Activate_56_Collection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_56_Collection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).CollectionAdd = VectorAdd_56_Collection;
            }
            break;

            case 57: // LandeVio.App.WinUI.PurchaseRow
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_57_PurchaseRow;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Invoice");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("DateText");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("SupplierText");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("NumberText");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("LinesText");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("TotalText");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
            }
            break;

            case 58: // PurchaseInvoice
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_58_PurchaseInvoice;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
            }
            break;

            case 59: // ObservableCollection<NavItemRow>
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Collections.ObjectModel.Collection`1<LandeVio.App.WinUI.NavItemRow>"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_59_ObservableCollection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).CollectionAdd = VectorAdd_59_ObservableCollection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
            }
            break;

            case 60: // Collection<NavItemRow>
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).Activator = Activate_60_Collection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_60_Collection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).CollectionAdd = VectorAdd_60_Collection;
            }
            break;

            case 61: // LandeVio.App.WinUI.NavItemRow
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_61_NavItemRow;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Tag");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Label");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Glyph");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
            }
            break;

            case 62: // ObservableCollection<SaleSummaryRow>
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Collections.ObjectModel.Collection`1<LandeVio.App.WinUI.SaleSummaryRow>"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_62_ObservableCollection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).CollectionAdd = VectorAdd_62_ObservableCollection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
            }
            break;

            case 63: // Collection<SaleSummaryRow>
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).Activator = Activate_63_Collection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_63_Collection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).CollectionAdd = VectorAdd_63_Collection;
            }
            break;

            case 64: // LandeVio.App.WinUI.SaleSummaryRow
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_64_SaleSummaryRow;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Sale");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("TimeText");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ItemsText");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("CountText");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("TotalText");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
            }
            break;

            case 65: // SaleTransaction
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_65_SaleTransaction;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
            }
            break;

            case 66: // ObservableCollection<CustomerRow>
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Collections.ObjectModel.Collection`1<LandeVio.App.WinUI.CustomerRow>"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_66_ObservableCollection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).CollectionAdd = VectorAdd_66_ObservableCollection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
            }
            break;

            case 67: // Collection<CustomerRow>
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).Activator = Activate_67_Collection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_67_Collection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).CollectionAdd = VectorAdd_67_Collection;
            }
            break;

            case 68: // LandeVio.App.WinUI.CustomerRow
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_68_CustomerRow;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Customer");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Name");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("DetailText");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("LoyaltyText");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
            }
            break;

            case 69: // Customer
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_69_Customer;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
            }
            break;

            case 70: // ObservableCollection<FinanceRow>
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Collections.ObjectModel.Collection`1<LandeVio.App.WinUI.FinanceRow>"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_70_ObservableCollection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).CollectionAdd = VectorAdd_70_ObservableCollection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
            }
            break;

            case 71: // Collection<FinanceRow>
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).Activator = Activate_71_Collection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_71_Collection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).CollectionAdd = VectorAdd_71_Collection;
            }
            break;

            case 72: // LandeVio.App.WinUI.FinanceRow
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_72_FinanceRow;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Entry");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("DateText");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("KindText");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Category");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("AmountText");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("AmountBrush");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
            }
            break;

            case 73: // FinanceEntry
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_73_FinanceEntry;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
            }
            break;

            case 74: // ObservableCollection<CustomerDebtRow>
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Collections.ObjectModel.Collection`1<LandeVio.App.WinUI.CustomerDebtRow>"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_74_ObservableCollection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).CollectionAdd = VectorAdd_74_ObservableCollection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
            }
            break;

            case 75: // Collection<CustomerDebtRow>
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).Activator = Activate_75_Collection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_75_Collection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).CollectionAdd = VectorAdd_75_Collection;
            }
            break;

            case 76: // LandeVio.App.WinUI.CustomerDebtRow
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_76_CustomerDebtRow;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Debt");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("DebtorText");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("PhoneText");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("CreatedText");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("OriginalText");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("PaidText");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("RemainingText");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("StatusText");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("DisplayText");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
            }
            break;

            case 77: // CustomerDebtAccount
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_77_CustomerDebtAccount;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
            }
            break;

            case 78: // ObservableCollection<SupplierPayableRow>
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Collections.ObjectModel.Collection`1<LandeVio.App.WinUI.SupplierPayableRow>"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_78_ObservableCollection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).CollectionAdd = VectorAdd_78_ObservableCollection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
            }
            break;

            case 79: // Collection<SupplierPayableRow>
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).Activator = Activate_79_Collection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_79_Collection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).CollectionAdd = VectorAdd_79_Collection;
            }
            break;

            case 80: // LandeVio.App.WinUI.SupplierPayableRow
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_80_SupplierPayableRow;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Payable");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("SupplierText");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("InvoiceText");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("OriginalText");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("PaidText");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("RemainingText");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("StatusText");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("DisplayText");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
            }
            break;

            case 81: // SupplierPayable
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_81_SupplierPayable;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
            }
            break;

            case 82: // ObservableCollection<TransferRow>
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Collections.ObjectModel.Collection`1<LandeVio.App.WinUI.TransferRow>"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_82_ObservableCollection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).CollectionAdd = VectorAdd_82_ObservableCollection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
            }
            break;

            case 83: // Collection<TransferRow>
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).Activator = Activate_83_Collection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_83_Collection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).CollectionAdd = VectorAdd_83_Collection;
            }
            break;

            case 84: // LandeVio.App.WinUI.TransferRow
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_84_TransferRow;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Transfer");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("DateText");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ProductName");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("RouteText");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("QuantityText");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("StatusText");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
            }
            break;

            case 85: // StockTransfer
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_85_StockTransfer;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
            }
            break;

            case 86: // ObservableCollection<StockLocationRow>
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Collections.ObjectModel.Collection`1<LandeVio.App.WinUI.StockLocationRow>"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_86_ObservableCollection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).CollectionAdd = VectorAdd_86_ObservableCollection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
            }
            break;

            case 87: // Collection<StockLocationRow>
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).Activator = Activate_87_Collection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_87_Collection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).CollectionAdd = VectorAdd_87_Collection;
            }
            break;

            case 88: // LandeVio.App.WinUI.StockLocationRow
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_88_StockLocationRow;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Product");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("NameText");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("TotalText");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("WarehouseText");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("FloorText");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("FloorBrush");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
            }
            break;

            case 89: // ObservableCollection<ExpiryReminderRow>
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Collections.ObjectModel.Collection`1<LandeVio.App.WinUI.ExpiryReminderRow>"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_89_ObservableCollection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).CollectionAdd = VectorAdd_89_ObservableCollection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
            }
            break;

            case 90: // Collection<ExpiryReminderRow>
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).Activator = Activate_90_Collection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_90_Collection;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).CollectionAdd = VectorAdd_90_Collection;
            }
            break;

            case 91: // LandeVio.App.WinUI.ExpiryReminderRow
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_91_ExpiryReminderRow;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Product");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("DaysLeft");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ProductName");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ExpiryText");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("QuantityText");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("DaysText");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("UrgencyBrush");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
            }
            break;

            case 92:
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
            }
            break;

            case 93: // VideoView
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("LibVLCSharp.Platforms.Windows.VideoView`1<LibVLCSharp.Platforms.Windows.InitializedEventArgs>"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).Activator = Activate_93_VideoView;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_93_VideoView;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
            }
            break;

            case 94: // VideoView<InitializedEventArgs>
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("LibVLCSharp.Platforms.Windows.VideoViewBase"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_94_VideoView;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
            }
            break;

            case 95: // LibVLCSharp.Platforms.Windows.VideoViewBase
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_95_VideoViewBase;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("SwapChainOptions");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("MediaPlayer");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("AlphaMode");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
            }
            break;

            case 96:
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Array"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
            }
            break;

            case 97: // System.Array
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_97_Array;
            }
            break;

            case 98: // LibVLCSharp.Shared.MediaPlayer
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("LibVLCSharp.Shared.Internal"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_98_MediaPlayer;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
            }
            break;

            case 99: // LibVLCSharp.Shared.Internal
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_99_Internal;
            }
            break;

            case 100: // SharpDX.DXGI.AlphaMode
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_100_AlphaMode;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("Unspecified", global::SharpDX.DXGI.AlphaMode.Unspecified);
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("Premultiplied", global::SharpDX.DXGI.AlphaMode.Premultiplied);
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("Straight", global::SharpDX.DXGI.AlphaMode.Straight);
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("Ignore", global::SharpDX.DXGI.AlphaMode.Ignore);
            }
            break;

            case 101: // System.Enum
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_101_Enum;
            }
            break;

            case 102: // System.ValueType
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_102_ValueType;
            }
            break;

            case 103: // Microsoft.UI.Xaml.Controls.TreeViewNode
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).Activator = Activate_103_TreeViewNode;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_103_TreeViewNode;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Children");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Content");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Depth");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("HasChildren");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("HasUnrealizedChildren");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("IsExpanded");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Parent");
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).SetIsBindable();
            }
            break;

            case 104: // System.Collections.IList
            {
                xamlType = new global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType(this, typeName, userType, null);
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_104_IList;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).CollectionAdd = VectorAdd_104_IList;
                ((global::LandeVio.App.WinUI.LandeVio_App_WinUI_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
            }
            break;
            }
            return xamlType;
        }
    }
}

#pragma warning restore 1591
