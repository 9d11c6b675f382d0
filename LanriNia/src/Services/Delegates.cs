/*
 * Declares callback signatures for sign-in, VPN status changes with a description, raw byte data,
 * and communication messages.
 */
using BeldaRo.Common.Models;

namespace LanriNia.Services;

internal delegate void OnSignInHandler();

internal delegate void StatusChangeHandler(VpnClientServiceStatus status, string description);

internal delegate void DataHandler(ReadOnlyMemory<byte> data);

internal delegate void MessageHandler(ICommunicationMessage message);
