/*
 * Carries an offer's optional title, body, action and dismiss texts.
 */
using System.Diagnostics.CodeAnalysis;

namespace NorriTo.Offers;

public sealed record OfferMessage(
    string? Title,
    string? Body,
    string? Cta,
    string? Dismiss);
