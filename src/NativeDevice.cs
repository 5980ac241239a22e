/*
 * Lists the machine's Ethernet and Wi-Fi adapters, each with its hardware address written as
 * lowercase colon-separated hex such as "0a:1b:2c:3d:4e:5f". If querying the interfaces throws
 * NetworkInformationException, it returns an empty array.
 */
using System.Net.NetworkInformation;

namespace MeetingCopilot.Core;

public static class NativeDevice
{
    public record Adapter(string Name, string Mac);

    public static Adapter[] Adapters()
    {
        try
        {
            // Keeps only 6-byte addresses that are not all zero and whose first byte has the low
            // bit clear (0x02 passes, 0x03 fails). It then drops repeated addresses and returns at
            // most 16 entries.
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(i => i.NetworkInterfaceType is NetworkInterfaceType.Ethernet or NetworkInterfaceType.Wireless80211)
                .Select(i => (Name: Wire.Limit(i.Name, 100), Bytes: i.GetPhysicalAddress().GetAddressBytes()))
                .Where(i => i.Bytes.Length == 6
                            && i.Bytes.Any(b => b != 0)
                            && (i.Bytes[0] & 0b0000_0001) == 0)
                .Select(i => new Adapter(i.Name, string.Join(":", i.Bytes.Select(b => b.ToString("x2")))))
                .DistinctBy(a => a.Mac)
                .Take(16)
                .ToArray();
        }
        catch (NetworkInformationException)
        {
            return [];
        }
    }
}
