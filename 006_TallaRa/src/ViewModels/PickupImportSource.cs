using System;
using System.Collections.Concurrent;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TallaRa.Services;

namespace TallaRa.ViewModels;

/// <summary>One source of imported pickup data: a profile, optionally narrowed to one history entry.</summary>
public sealed record PickupImportSource(string Label, Guid ProfileId, long? HistoryId = null);
