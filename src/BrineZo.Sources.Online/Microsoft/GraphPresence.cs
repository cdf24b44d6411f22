/*
 * Carries a presence reading as two strings, compared by value as a record.
 */
using System.Net.Http.Headers;
using System.Net.Http;
using System.Text.Json;
using BrineZo.Core;
using Microsoft.Extensions.Logging;

namespace BrineZo.Sources.Online.Microsoft;

public sealed record GraphPresence(string Availability, string Activity);
