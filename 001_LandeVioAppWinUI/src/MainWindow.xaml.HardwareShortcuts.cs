/*
 * Lets the main window run from the keyboard: Ctrl+L signs out, and F1 to F10 call the same click
 * handlers as the on-screen buttons, each with a fresh RoutedEventArgs.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Windows.System;

namespace LandeVio.App.WinUI;

public sealed partial class MainWindow
{
    private void Root_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Ctrl+L — выйти из аккаунта в любой момент, без мыши.
        var ctrlDown = InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control)
            .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);
        // Ctrl+L is checked before the function keys and returns at once.
        if (ctrlDown && e.Key == VirtualKey.L)
        {
            e.Handled = true;
            LogoutSync_Click(sender, new RoutedEventArgs());
            return;
        }

        switch (e.Key)
        {
            case VirtualKey.F1: Search_Click(sender, new RoutedEventArgs()); e.Handled = true; break;
            case VirtualKey.F2:
                // A disabled discount feature shows a notice instead of opening the discount
                // dialog, and the key is still marked handled.
                if (discountFeatureEnabled)
                {
                    ApplyDiscount_Click(sender, new RoutedEventArgs());
                }
                else
                {
                    ShowAction("Скидка скрыта в настройках администратора.");
                }
                e.Handled = true;
                break;
            case VirtualKey.F3:
                if (ownerWithdrawalFeatureEnabled)
                {
                    OwnerWithdrawal_Click(sender, new RoutedEventArgs());
                }
                else
                {
                    ShowAction("Списание владельцу скрыто в настройках администратора.");
                }
                e.Handled = true;
                break;
            case VirtualKey.F4: ChangeUnit_Click(sender, new RoutedEventArgs()); e.Handled = true; break;
            case VirtualKey.F5: EditQuantity_Click(sender, new RoutedEventArgs()); e.Handled = true; break;
            case VirtualKey.F6: TransactionSummary_Click(sender, new RoutedEventArgs()); e.Handled = true; break;
            case VirtualKey.F7: RemoveLast_Click(sender, new RoutedEventArgs()); e.Handled = true; break;
            // F8 and F9 both toggle hold and resume of the current sale. Keys not listed here stay
            // unhandled and keep bubbling.
            case VirtualKey.F8: case VirtualKey.F9: HoldResume_Click(sender, new RoutedEventArgs()); e.Handled = true; break;
            case VirtualKey.F10: Checkout_Click(sender, new RoutedEventArgs()); e.Handled = true; break;
        }
    }
}
