/*
 * Holds the records for saved devices and chat contacts. A contact's displayed name and unread
 * state come from its device or its conversation.
 */
using System.Net.Http.Headers;
using System.Net.Http;
using System.Text.Json;
using System.Diagnostics.CodeAnalysis;
using System;

namespace TeldeNor.Core;
public sealed record SavedDevice(string Id, string Name, DateTimeOffset LastConnected, bool CustomCover = false, DateTimeOffset? NameChanged = null, string? Company = null, string? Note = null);

public sealed record ChatContact(SavedDevice? Device, ChatRow? Conversation) {
    /// <summary>
    /// The device name wins over the incoming conversation name; a fixed placeholder is used when
    /// both are absent.
    /// </summary>
    public string Name => Device?.Name ?? Conversation?.Summary.IncomingName ?? "Входящий диалог";
    public bool Unread => Conversation?.Unread ?? false;
    public ChatMessage? LastMessage => Conversation?.Summary.Last;
}
