/*
 * Loads the current family's device rows from Supabase into an observable list and lets the user
 * sign a device out through an RPC. LoadAsync and RemoveAsync share IsBusy, Message and IsEmpty:
 * each clears Message at the start and resets IsBusy in its finally block. Devices is cleared and
 * refilled only after the query has returned, so a failed load keeps the rows already shown.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Supabase;
using Supabase.Postgrest.Responses;
using AlmeBex.Core.Cloud.Devices;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Licensing.Contracts;

namespace AlmeBex.ViewModels;

public partial class ManageDevicesViewModel : ObservableObject
{
    private readonly Client _supabase;
    private readonly ICurrentFamilyContext _family;
    private readonly ILogger<ManageDevicesViewModel> _logger;

    public ManageDevicesViewModel(Client supabase, ICurrentFamilyContext family, ILogger<ManageDevicesViewModel> logger)
    {
        _supabase = supabase;
        _family = family;
        _logger = logger;
        Devices = new ObservableCollection<DeviceListItem>();
    }

    public ObservableCollection<DeviceListItem> Devices { get; }

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private string message = string.Empty;

    [ObservableProperty]
    private bool isEmpty;

    /// <summary>Lists the devices signed in to the family, oldest first.</summary>
    public async Task LoadAsync()
    {
        IsBusy = true;
        Message = string.Empty;
        try
        {
            var familyId = await _family.GetFamilyIdAsync();
            // A null family id returns before any query; the finally block still runs, so IsEmpty
            // is set from the rows already held and Message stays empty.
            if (familyId is null) return;
            var rows = (await _supabase.From<SupabaseDeviceRow>()
                .Filter("family_id", Supabase.Postgrest.Constants.Operator.Equals, familyId.Value.ToString())
                .Order("registered_at", Supabase.Postgrest.Constants.Ordering.Ascending)
                .Get()).Models;
            // Reached only after Get has returned, so a thrown query never leaves the list half
            // cleared.
            Devices.Clear();
            foreach (var row in rows) Devices.Add(new DeviceListItem(row.ToDeviceRow()));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load devices");
            Message = "Could not load your devices. Please try again.";
        }
        finally
        {
            // Set in finally so it is right after a successful load, a failed one or the early
            // return for a missing family.
            IsEmpty = Devices.Count == 0;
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task RemoveAsync(DeviceListItem? item)
    {
        // A null argument from the command binding does nothing and leaves IsBusy and Message
        // untouched.
        if (item is null) return;

        IsBusy = true;
        Message = string.Empty;
        try
        {
            // Call device_sign_out directly so a free device can remove itself.
            var resp = await _supabase.Rpc(DeviceLimit.DeviceSignOutRpcName, new
            {
                p_device_instance_id = item.Device.DeviceInstanceId
            });
            // The row is kept only when the payload parses, a plan change is blocked and the code
            // is the gated over-cap one. Any other response removes it.
            if (DeviceLimit.TryGetQuotaPayload(resp.Content, out var payload)
                && DeviceLimit.IsPlanChangeBlocked(payload)
                && LicensingService.IsSubscriptionGatedDevicesOverCapCode(payload!.Code))
            {
                // On this path the row stays in Devices and IsEmpty is not recomputed; the return
                // still passes through finally, which clears IsBusy.
                Message = DeviceLimit.DevicesOverCapMessage;
                _logger.LogInformation("device_sign_out blocked locally (plan change): {Code}", payload.Code);
                return;
            }

            // Remove from list optimistically
            Devices.Remove(item);
            // Recomputed here because this method's finally block only resets IsBusy.
            IsEmpty = Devices.Count == 0;
        }
        catch (Exception ex)
        {
            // On exception the list is left unchanged so the user can retry the same row.
            _logger.LogWarning(ex, "Failed to remove device");
            Message = "Could not remove device. Please try again.";
        }
        finally
        {
            IsBusy = false;
        }
    }
}
