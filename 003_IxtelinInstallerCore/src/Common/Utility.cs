/*
 * Tracks whether the machine has usable network connectivity and raises an event when that state
 * flips. The static constructor works out the first value and subscribes to NetworkChange address
 * changes. Each change re-checks every interface, updates IsNetworkAvailable and fires
 * NetworkAvailabilityChanged only if the result differs. An interface counts only when it is up,
 * can send, has no virtualisation keyword in its name or description, and owns a DNS-eligible,
 * non-transient unicast address.
 */
using System;
using System.Net.NetworkInformation;

namespace Ixtelin.Installer.Core.Common
{
    internal static class NetworkHelper
    {
        /// <summary>
        /// Raised with a null sender, only on transitions, and on whatever thread NetworkChange
        /// uses to report the address change.
        /// </summary>
        public static event EventHandler<NetworkAvailabilityChangedEventArgs> NetworkAvailabilityChanged;

        public static bool IsNetworkAvailable
        {
            get;
            private set;
        }

        /// <summary>
        /// Runs once, before the first use of any static member, so the initial state and the
        /// subscription exist from the first read of IsNetworkAvailable.
        /// </summary>
        static NetworkHelper()
        {
            NetworkChange.NetworkAddressChanged += NetworkChange_NetworkAddressChanged;
            IsNetworkAvailable = GetIsNetworkAvailable();
        }

        private static void NetworkChange_NetworkAddressChanged(object sender, EventArgs e)
        {
            bool isAvailable = GetIsNetworkAvailable();
            // Many address changes leave availability as it was; comparing first keeps subscribers
            // from seeing repeated identical notifications.
            if (IsNetworkAvailable != isAvailable)
            {
                IsNetworkAvailable = isAvailable;
                NetworkAvailabilityChanged?.Invoke(null, new NetworkAvailabilityChangedEventArgs(isAvailable));
            }
        }

        private static bool GetIsNetworkAvailable()
        {
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                return false;
            }

            NetworkInterface[] networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();

            if (networkInterfaces == null)
            {
                return false;
            }

            // The name and description are lower-cased before the substring test, so "vEthernet
            // (Default Switch)" or a "VMware" adapter is skipped.
            string[] filteredDescriptions = { "virtual", "vmware", "hyper-v", "vethernet" };
            try
            {
                foreach (var networkInterface in networkInterfaces)
                {
                    // Receive-only adapters and any adapter not in the Up state cannot carry
                    // outgoing traffic, so they are skipped.
                    if (networkInterface.IsReceiveOnly || networkInterface.OperationalStatus != OperationalStatus.Up)
                    {
                        continue;
                    }

                    var ipProperties = networkInterface.GetIPProperties();

                    if (ipProperties == null)
                    {
                        continue;
                    }

                    var unicastAddresses = ipProperties.UnicastAddresses;
                    if (unicastAddresses == null)
                    {
                        continue;
                    }

                    bool shouldContinue = false;
                    foreach (var filteredDescription in filteredDescriptions)
                    {
                        string descriptionInLowerCase = networkInterface.Description?.ToLower() ?? string.Empty;
                        string nameInLowerCase = networkInterface.Name?.ToLower() ?? string.Empty;
                        if (descriptionInLowerCase.Contains(filteredDescription) || nameInLowerCase.Contains(filteredDescription))
                        {
                            shouldContinue = true;
                            break;
                        }
                    }

                    if (shouldContinue)
                    {
                        continue;
                    }

                    bool hasDnsEligibleUnicastAddress = false;
                    foreach (var unicastAddress in unicastAddresses)
                    {
                        // The first qualifying address on any remaining interface is enough to
                        // report the whole machine as online.
                        if (unicastAddress.Address != null && unicastAddress.IsDnsEligible && !unicastAddress.IsTransient)
                        {
                            hasDnsEligibleUnicastAddress = true;
                            break;
                        }
                    }

                    if (hasDnsEligibleUnicastAddress)
                    {
                        return true;
                    }
                }
            }
            catch
            {
                // An error while inspecting interfaces is treated as available, after the
                // system-wide check above has already passed.
                return true;
            }

            return false;
        }
    }

    /// <summary>
    /// Carries the new availability state to NetworkAvailabilityChanged subscribers.
    /// </summary>
    internal class NetworkAvailabilityChangedEventArgs : EventArgs
    {
        public NetworkAvailabilityChangedEventArgs(bool isAvailable)
        {
            this.IsAvailable = isAvailable;
        }

        public bool IsAvailable { get; }
    }
}
