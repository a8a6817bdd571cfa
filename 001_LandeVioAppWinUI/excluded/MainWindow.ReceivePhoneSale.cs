using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Microsoft.Data.Sqlite;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using QRCoder;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.Win32;
using LandeVio.Application;
using LandeVio.Application.Finance;
using LandeVio.Application.Sales;
using LandeVio.Application.Security;
using LandeVio.Domain;
using LandeVio.Domain.Customers;
using LandeVio.Domain.Finance;
using LandeVio.Domain.Inventory;
using LandeVio.Domain.Network;
using LandeVio.Domain.Sales;
using LandeVio.Domain.Security;
using LandeVio.Infrastructure.Http;
using LandeVio.Infrastructure.Sqlite;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace LandeVio.App.WinUI;

public sealed partial class MainWindow : Window
{
    private async Task<PhoneSaleAck> ReceivePhoneSaleAsync(PhoneSaleDto sale)
    {
        // A missing store, sales service or user yields Failed, not Reject, so the phone keeps the
        // sale and can retry.
        if (operationalStore is null || salesService is null || currentUser is null)
        {
            return PhoneSaleAck.Failed;
        }

        try
        {
            var lines = new List<SaleCartLine>();
            foreach (var dto in sale.Lines)
            {
                var product = products.FirstOrDefault(x => x.Id == dto.ProductId && x.IsActive && !x.IsMarketplaceRemoved);
                if (product is null)
                {
                    // Every line is checked before anything is posted, so a Reject leaves no
                    // partial sale behind.
                    return PhoneSaleAck.Reject; // товар скрыт/снят
                }
                var currentPrice = product.DefaultPrice.Amount;
                // A half-cent tolerance absorbs rounding. With a current price of 10.00, a phone
                // price of 9.996 passes (10.001) and 9.99 is rejected (9.995).
                if (dto.UnitPrice + 0.005m < currentPrice)
                {
                    return PhoneSaleAck.Reject;
                }
                var pickedUnit = ResolvePhoneSaleUnit(product, dto);
                var factor = product.UnitFor(pickedUnit)?.FactorToBase ?? 1m;
                lines.Add(new SaleCartLine(Guid.NewGuid(), product.Id, product.NameRu, (SaleLineKind)dto.Kind, dto.Quantity, dto.UnitPrice, product.VatRate, pickedUnit, factor));
            }

            var paid = Money.Somoni(decimal.Round(sale.Paid, 2));
            Money? cashTendered = null;
            Money? changeGiven = null;
            if (sale.PaymentMethod.Equals("Cash", StringComparison.OrdinalIgnoreCase) && sale.TenderedCash > 0m)
            {
                cashTendered = Money.Somoni(decimal.Round(sale.TenderedCash, 2));
                // Change is tendered minus paid, rounded to 2 places: tendered 50, paid 43.20
                // gives change 6.80. It is set only for cash with a positive tendered amount.
                changeGiven = Money.Somoni(decimal.Round(sale.TenderedCash - sale.Paid, 2));
            }

            // The sale is booked to the first active cashier, else any active user, else the
            // logged-in user.
            var mobileUser = users.FirstOrDefault(x => x.IsActive && x.Role is UserRole.Cashier)
                             ?? users.FirstOrDefault(x => x.IsActive)
                             ?? currentUser;
            var request = new SaleRequest(Guid.NewGuid(), storeId, Guid.Empty, mobileUser.Id, currentSession?.Id, lines, sale.PaymentMethod, paid, cashTendered, changeGiven);
            SaleTransaction transaction;
            try
            {
                transaction = await salesService.CompleteSaleAsync(request);
            }
            catch
            {
                // Validation is complete before posting. Unexpected persistence errors must not acknowledge the phone.
                return PhoneSaleAck.Failed;
            }

            await operationalStore.AddSaleAsync(transaction);
            var debtHandled = false;
            // The "Debt:" prefix carries the customer name. Once the debt is recorded here, the
            // generic debt enqueue below is skipped so one sale does not get two debts.
            if (sale.PaymentMethod.StartsWith("Debt:", StringComparison.OrdinalIgnoreCase))
            {
                await RecordPhoneDebtAsync(sale, transaction);
                debtHandled = true;
            }
            // Loyalty and customer linking run off the UI thread. Any exception becomes an empty
            // message suffix, so the sale is still acknowledged.
            var loyaltyResult = await Task.Run(async () =>
            {
                try
                {
                    await EnsureTransactionCustomerAsync(transaction);
                    return await ApplyAfterSaleLoyaltyAsync(transaction);
                }
                catch
                {
                    return string.Empty;
                } // лояльность не срывает фиксацию чека
            });
            if (!debtHandled && await EnqueueCustomerDebtForSaleAsync(transaction) is not null)
            {
                var reloadedDebts = await operationalStore.ListCustomerDebtsAsync(storeId);
                customerDebts = (reloadedDebts as List<CustomerDebtAccount>) ?? reloadedDebts.ToList();
            }

            transactions.Insert(0, transaction);
            // Stock and lots are reduced only for Sale lines, and only after the transaction has
            // been posted and stored.
            foreach (var item in transaction.Lines.Where(x => x.Kind is SaleLineKind.Sale))
            {
                DeductLotsForSaleLine(item);
                item.Product?.DecreaseStock(item.QuantityBase);
                _ = operationalStore.UpsertInventoryLotsAsync(lots);
            }
            RefreshAll();
            await PersistReferenceDataChangeAsync();
            ShowAction($"✓ {sale.Id}: чек {transaction.ReceiptNumber}, касса и остаток приняты.{loyaltyResult}");
            return PhoneSaleAck.Accepted;
        }
        catch
        {
            return PhoneSaleAck.Failed;
        }
    }
}
