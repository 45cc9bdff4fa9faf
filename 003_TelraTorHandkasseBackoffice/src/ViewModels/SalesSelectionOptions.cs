using System.Collections.Generic;
using System.ComponentModel;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using TelraTor.Handkasse.Backoffice.Services;

namespace TelraTor.Handkasse.Backoffice.ViewModels;

/// <summary>
/// Represents one selectable member, with an optional id and its display name.
/// </summary>
public sealed record MemberSelectionOption(long? Id, string DisplayName);

/// <summary>
/// Represents one variant choice with its unit price and, when inventory tracking is enabled, its stock.
/// </summary>
public sealed record SaleVariantOption(long Id, string DisplayName, decimal UnitPrice, bool TrackInventory, decimal Stock);

/// <summary>
/// Holds a variant's full price list rather than one unit price, so the price can be picked when a
/// sale is made. Article and variant names stay separate here; unlike the public option records,
/// this record has no combined display name.
/// </summary>
internal sealed record SaleVariantSchedule(
    long Id,
    string ArticleName,
    string VariantName,
    IReadOnlyList<ArticlePriceDto> Prices,
    bool TrackInventory,
    decimal Stock);

/// <summary>
/// Represents one sale choice together with its display text.
/// </summary>
public sealed record SaleSelectionOption(SaleDto Sale, string DisplayName);

/// <summary>
/// Represents one payment method choice with its value and display name.
/// </summary>
public sealed record PaymentMethodOption(string Value, string DisplayName);
