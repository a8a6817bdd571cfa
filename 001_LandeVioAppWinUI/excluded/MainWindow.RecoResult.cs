using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using LandeVio.Application.Security;
using LandeVio.Domain.Inventory;
using LandeVio.Domain.Sales;
using LandeVio.Domain.Security;

namespace LandeVio.App.WinUI
{
    public sealed partial class MainWindow : Window
    {
        private sealed partial record RecoResult(
            IReadOnlyList<RecoOrderGroup> ReorderGroups,
            RecoSummary Summary,
            IReadOnlyList<LandeVio.Application.Recommendations.InsightRecommendation> Insights,
            LandeVio.Application.Recommendations.RecommendationSummaryResult AiSummary);
    }
}
