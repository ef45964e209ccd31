/*
 * Immutable row holding one imported line's number, Masked text, Result, Target and Ok flag.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace TallaRa.ViewModels;

public sealed record ProxyImportRow(int Line, string Masked, string Result, string Target,
    bool Ok);
