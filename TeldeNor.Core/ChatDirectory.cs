/*
 * Builds the searchable contact list from saved devices and chat rows. Each saved device is paired
 * with one of its outgoing conversations. Incoming conversations appear as separate contacts
 * without a device. The results are filtered by the query and ordered by latest message.
 */
using System.Collections.Generic;
using System.Linq;
using System;

namespace TeldeNor.Core;

public static class ChatDirectory {
    public static IEnumerable<ChatContact> Find(IReadOnlyList<SavedDevice> devices, IReadOnlyList<ChatRow> chats, string query) {
        query = query.Trim();
        // For each device id, the outgoing row that sorts first by Summary.Closed is kept.
        var outgoing = chats.Where(row => !row.Incoming).GroupBy(row => row.Summary.DeviceId).ToDictionary(group => group.Key, group => group.OrderBy(row => row.Summary.Closed).First());
        // An empty query matches every contact, since Contains accepts an empty string. Id
        // matching ignores spaces, and contacts without messages count as sent at 0.
        return devices.Select(device => new ChatContact(device, outgoing.GetValueOrDefault(device.Id)))
            .Concat(chats.Where(row => row.Incoming).Select(row => new ChatContact(null, row)))
            .Where(contact => contact.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase) || contact.Device?.Company?.Contains(query, StringComparison.CurrentCultureIgnoreCase) == true || query.Length > 0 && contact.Device?.Id.Contains(query.Replace(" ", ""), StringComparison.Ordinal) == true)
            .OrderByDescending(contact => contact.LastMessage?.SentAt ?? 0);
    }
}
