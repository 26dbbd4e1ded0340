/*
 * Mirrors the open delivery orders from the service into Orders. Each status update goes to the
 * service and is followed by a full reload. A PrilarexException shows its message instead and
 * leaves the list unchanged.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Prilarex.Data;
using Prilarex.Data.Services;


namespace Prilarex.Presentation;

/// <summary>Open delivery orders and their status updates.</summary>
public sealed partial class DeliveriesViewModel(AppServices app, Session session) : ObservableObject
{
    AppServices app = app;
    Session session = session;
    public ObservableCollection<DeliveryOrder> Orders { get; } = new();
    [ObservableProperty] private string status = "";

    public async Task LoadAsync()
    {
        Orders.Clear();
        foreach (var o in await app.Deliveries.OpenAsync()) Orders.Add(o);
    }

    public async Task SetAsync(DeliveryOrder o, DeliveryStatus st, string by = "")
    {
        try
        {
            // The caller supplies an optional name, and the last argument is always empty.
            await app.Deliveries.UpdateAsync(session, o.Id, st, by, "");
            await LoadAsync();
        }
        catch (PrilarexException e) { Status = e.Message; }
    }
}
