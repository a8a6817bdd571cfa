// The app's names for the records it shares with the cloud API: each points at the Application
// library's (or the domain's) own record, so both sides read and write one shape.
global using MobileLoginRequest = LandeVio.Application.Mobile.MobileLoginRequest;
global using MobileLoginResponse = LandeVio.Application.Mobile.MobileLoginResult;
global using ProductDto = LandeVio.Domain.Inventory.Product;
global using SupplierDto = LandeVio.Domain.Inventory.Supplier;
global using StoreRow = LandeVio.Application.Erp.StoreDto;
global using ReplenishmentPlanRow = LandeVio.Application.Erp.ReplenishmentPlanDto;
global using ReplenishmentStoreRow = LandeVio.Application.Erp.ReplenishmentStoreDto;
global using ReplenishmentLineRow = LandeVio.Application.Erp.ReplenishmentLineDto;
global using ApplyReplenishmentTransferLineReq = LandeVio.Application.Erp.ApplyReplenishmentTransferLine;
global using PricePushRes = LandeVio.Application.Erp.PricePushResult;
global using DebtDto = LandeVio.Application.Mobile.MobileCustomerDebtDto;
global using GoodsReceiptLine = LandeVio.Application.Mobile.MobileGoodsReceiptLine;
global using GoodsReceiptRequest = LandeVio.Application.Mobile.MobileGoodsReceiptRequest;
global using GoodsReceiptResult = LandeVio.Application.Mobile.MobileGoodsReceiptResult;
global using CatalogSearchItemDto = LandeVio.Application.Catalog.CatalogSearchItemDto;
global using CatalogSubmitRequest = LandeVio.Application.Catalog.CatalogSubmitRequest;
global using AiSummaryActionDto = LandeVio.Application.Mobile.AiSummaryActionDto;
global using CollectionProgressDto = LandeVio.Application.Mobile.AiDataCollectionDto;
global using AnalyticsTotalsDto = LandeVio.Application.Erp.ErpAnalyticsTotalsDto;
global using AnalyticsDayPointDto = LandeVio.Application.Erp.ErpAnalyticsDayPointDto;
global using AnalyticsTopProductDto = LandeVio.Application.Erp.ErpAnalyticsTopProductDto;
global using AnalyticsStaffDto = LandeVio.Application.Erp.ErpAnalyticsStaffDto;
