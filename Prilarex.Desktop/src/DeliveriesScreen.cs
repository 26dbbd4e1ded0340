using System.Windows;
using System.Windows.Controls;
using Prilarex.Data;
using Prilarex.Presentation;

namespace Prilarex.Desktop;

/// <summary>
/// Queue of home-delivery orders, and who carries each one.
/// </summary>
public sealed class DeliveriesScreen : Screen
{
    public DeliveriesScreen(AppServices app, Session s)
    {
        var vm = new DeliveriesViewModel(app, s);
        Table = ScreenKeys.Deliveries;
        IsList = true;

        var grid = Ui.Grid(vm.Orders,
            ("Phone", "Phone", 120.0, null),
            ("Address", "Address", 0.0, null),
            ("Status", "Status", 120.0, null),
            ("By", "AssignedTo", 120.0, null));

        // One button per status; pick an order row, tap status, type who.
        // Reads naturally around a shop: Pending → Out for delivery → Delivered.
        var by = new TextBox { Width = 140, Margin = new Thickness(2) };
        var row = new WrapPanel();
        // Each button captures its own st from the foreach, so each one sets that status and no
        // other.
        foreach (var st in new[] { DeliveryStatus.Pending, DeliveryStatus.OutForDelivery, DeliveryStatus.Delivered, DeliveryStatus.Cancelled })
            row.Children.Add(Ui.Btn(st.ToString(), async () =>
            {
                // Does nothing unless an order row is selected; the delivery person is taken from
                // the text box as it reads at the moment of the click.
                if (grid.SelectedItem is DeliveryOrder o)
                    await vm.SetAsync(o, st, by.Text);
            }));
        row.Children.Add(Ui.Text("Delivery person", 12));
        row.Children.Add(by);

        Content = new DockPanel
        {
            Children =
            {
                Ui.Text("HOME DELIVERY ORDERS", 18, true, Ui.Header).Dock(Dock.Top),
                row.Dock(Dock.Bottom),
                grid,
            },
        };
        // Orders are fetched after the screen is shown, not in the constructor, so the grid starts
        // empty and fills when loading finishes.
        Loaded += async (_, _) => await vm.LoadAsync();
    }
}
