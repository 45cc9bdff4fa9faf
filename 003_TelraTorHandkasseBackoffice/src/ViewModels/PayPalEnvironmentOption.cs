/*
 * Pairs a PayPal environment value with its display text.
 */
using TelraTor.Handkasse.Backoffice.Infrastructure;
using TelraTor.Handkasse.Backoffice.Services;

namespace TelraTor.Handkasse.Backoffice.ViewModels;

public sealed record PayPalEnvironmentOption(string Value, string DisplayName);
