using System.Drawing.Imaging;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Xml.XPath;
using LibVLCSharp.Shared;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using QRCoder;
using LandeVio.Application.Sales;
using LandeVio.Application.Security;
using LandeVio.Domain;
using LandeVio.Domain.Customers;
using LandeVio.Domain.Security;
using LandeVio.Domain.Inventory;
using LandeVio.Domain.Sales;
using LandeVio.Infrastructure.Sqlite;
using LandeVio.Infrastructure.Http;
using System.Threading.Tasks;
using Windows.Graphics;
using Windows.System;
using Windows.UI.ViewManagement;
using Windows.Media.Audio;
using Windows.Media.Capture;
using Windows.Media.Render;
using Windows.Devices.Enumeration;
using WinRT.Interop;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Markup;

namespace LandeVio.App.WinUI;

public sealed partial class MainWindow : Window
{
    private IEnumerable<MonthlySalesMetric> MonthlySalesMetrics(int months)
    {
        // Months run oldest first and end with the current month. Given 3 in May, this yields
        // March, April and May; zero or a negative count yields nothing.
        for (var index = months - 1; index >= 0; index--)
        {
            var month = new DateOnly(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-index);
            // Month boundaries use the local date of completion.
            var lines = saleTransactions
                .Where(x => x.Status == SaleTransactionStatus.Completed && DateOnly.FromDateTime(x.CompletedAt.LocalDateTime) >= month && DateOnly.FromDateTime(x.CompletedAt.LocalDateTime) < month.AddMonths(1))
                .SelectMany(x => x.Lines.Where(line => line.Kind == SaleLineKind.Sale))
                .ToList();
            // Month names are Russian abbreviations.
            yield return new MonthlySalesMetric(month.ToString("MMM", new CultureInfo("ru-RU")), lines.Sum(x => x.Quantity), lines.Sum(x => x.LineTotal.Amount));
        }
    }
}
