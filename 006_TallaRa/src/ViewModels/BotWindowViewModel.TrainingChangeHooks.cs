/*
 * Keeps the bot window's dependent state in step when generated observable properties change,
 * using the CommunityToolkit.Mvvm partial On…Changed hooks that run after a property's new value
 * is stored. Selection hooks copy the chosen row into input or editor fields. Area-editor hooks
 * write the edited value back into the selected training area, clamp it where needed, set
 * TrainingMessage and call TrainingChanged(true). The _loadingAreaEditor and _trainingSync flags
 * stop these write-backs while the editor or selection is being filled in by code.
 */
using System;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TallaRa.Services;
using TallaRa.Views;
using Alrorex.Shared.Ipc;
using Alrorex.Shared.Bot;
using System.Linq;
namespace TallaRa.ViewModels;

public sealed partial class BotWindowViewModel : ObservableObject, IModuleAvailabilityHost, ISettingsImportHost
{
    partial void OnScrollCategoryChanged(string value) => RefreshScrollCatalog(true, null);

    partial void OnSelectedStallBagItemChanged(StallBagChoice? value)
    {
        // The amount is never below 1: a stack reporting Amount 0 still pre-fills 1.
        if (value is not null)
            StallNewAmount = Math.Max(1, value.Item.Amount);
    }

    partial void OnStatPreviewSampleChanged(string value) => RefreshStatPreview(true);

    partial void OnSelectedMasteryRowChanged(MasteryInfoRow? value)
    {
        if (value is not null)
            SelectedMastery = value.View;
    }

    partial void OnSelectedAvatarRowChanged(AvatarRow? value) => OnPropertyChanged(nameof(AvatarDetailText));

    partial void OnSelectedPartyBuffRuleChanged(PartyBuffRuleRow? value)
    {
        // While _skillListSync is nonzero, selection changes come from list syncing and do not
        // refresh the party buff player list.
        if (_skillListSync == 0)
            ShowPartyBuffPlayers();
    }

    partial void OnSelectedTrainingAreaRowChanged(TrainingAreaRow? value)
    {
        if (_trainingSync)
            return;

        // Clearing the selection stores -1, which the editor and texts use as "no area".
        _selectedAreaIndex = value?.Index ?? -1;
        LoadAreaEditor();
        RaiseTrainingTexts();
        // Bumping the revision gives observers of TrainingMapRevision a new value even when the
        // area list itself is unchanged.
        TrainingMapRevision++;
    }

    partial void OnAreaEditNameChanged(string value)
    {
        if (_loadingAreaEditor || _trainingSync || value is null || SelectedTrainingArea is not { } area)
            return;

        var name = value.Trim();
        var training = Settings.Training;
        // Rejects an empty name or one already used by another area; comparing against
        // _selectedAreaIndex lets an area keep its own name.
        if (name.Length == 0 || (training.IndexOfArea(name) is var existing && existing >= 0 && existing != _selectedAreaIndex))
        {
            TrainingMessage = name.Length == 0
                ? "Alan adı boş olamaz; eski ad korundu."
                : $"'{name}' adlı başka bir alan var; ad benzersiz olmalı (koşullar adla bağlanır).";
            // Reloading the editor resets the name field from the area, which still holds its old
            // name.
            LoadAreaEditor();
            return;
        }

        if (area.Name == name)
            return;

        var oldName = area.Name;
        area.Name = name;
        var relinked = 0;
        // Conditions refer to areas by name, so both ends are relinked using a trimmed,
        // case-insensitive match; a condition pointing from and to the same area counts as two
        // updates.
        foreach (var condition in training.AreaConditions)
        {
            if (string.Equals(condition.ToArea.Trim(), oldName.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                condition.ToArea = name;
                relinked++;
            }
            if (string.Equals(condition.FromArea.Trim(), oldName.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                condition.FromArea = name;
                relinked++;
            }
        }

        TrainingMessage = $"Alan adı '{oldName}' → '{name}'{(relinked > 0 ? $"; {relinked} koşul bağlantısı güncellendi" : string.Empty)}. Kaydetmeyi unutmayın.";
        TrainingChanged(true);
    }

    partial void OnAreaEditRadiusChanged(int value)
    {
        if (_loadingAreaEditor || _trainingSync || SelectedTrainingArea is not { } area)
            return;

        // A value outside the range is stored clamped, e.g. 700 becomes 500, and only then is the
        // warning set.
        area.Radius = Math.Clamp(value, 5, 500);
        if (area.Radius != value)
            TrainingMessage = "Menzil 5–500 birim olmalı; sınıra çekildi.";
        TrainingChanged(true);
    }

    partial void OnAreaEditPickupRadiusChanged(int value)
    {
        if (_loadingAreaEditor || _trainingSync || SelectedTrainingArea is not { } area)
            return;

        // Same pattern as the radius, but zero is allowed here, so 0–500.
        area.PickupRadius = Math.Clamp(value, 0, 500);
        if (area.PickupRadius != value)
            TrainingMessage = "Toplama menzili 0–500 birim olmalı; sınıra çekildi.";
        TrainingChanged(true);
    }

    partial void OnAreaEditShapeIndexChanged(int value)
    {
        // A negative index, as from a cleared selector, is ignored rather than treated as a shape.
        if (_loadingAreaEditor || _trainingSync || value < 0 || SelectedTrainingArea is not { } area)
            return;

        // Index 1 means polygon; every other non-negative index falls back to circle.
        area.Shape = value == 1 ? AreaShape.Polygon : AreaShape.Circle;
        // A polygon with fewer than 3 vertices is still selected, but the message tells how to add
        // vertices.
        TrainingMessage = area.Shape == AreaShape.Polygon
            ? area.Polygon.Count < 3
                ? "Poligon: Harita kipini 'Poligon köşesi ekle' yapıp köşelere tıklayın ya da 'Daireden poligon' kullanın."
                : $"Poligon ({area.Polygon.Count} köşe) kullanılıyor."
            : "Daire: saldırı merkez + menzil, toplama merkez + toplama menzili içinde.";
        TrainingChanged(true);
    }

    partial void OnAreaEditRouteChanged(string value)
    {
        if (_loadingAreaEditor || _trainingSync || value is null || SelectedTrainingArea is not { } area)
            return;

        // The NoRoute placeholder is stored as an empty string, so the area keeps no route name.
        area.Route = value == NoRoute ? string.Empty : value;
        TrainingChanged(true);
    }

    partial void OnTrainingMapModeIndexChanged(int value)
    {
        // TrainingMapMode is derived from the index, so it must be raised before the switch reads
        // it.
        OnPropertyChanged(nameof(TrainingMapMode));
        TrainingMessage = TrainingMapMode switch
        {
            MapEditMode.Center => "Haritaya tıklayın: seçili alanın merkezi (haritadan; sunucu konumu değildir — canlı merkez için Pozisyonu Al).",
            MapEditMode.Polygon => "Haritaya sırayla tıklayın: poligon köşeleri (en az 3; kenarlar kesişmemeli). Bitince 'Gezin'e dönün.",
            MapEditMode.Route => "Haritaya tıklayın: seçili rotanın sonuna yürüme noktası (haritadan; gerçek koordinat için Konum ekle / Kayıt).",
            _ => "Gezin: sol tık oraya yürür (tek istek ≤150 birim; uzak hedef yürüyüş komutu varsa gezginle)."
        };
    }

    partial void OnSelectedTrainingRouteNameChanged(string? value)
    {
        if (_trainingSync)
            return;

        // An active recording is stopped first so points are not added to the wrong route.
        if (RouteRecording)
            StopRecording("başka rota seçildi");
        RebuildRoutePoints();
        RouteCheckText = string.Empty;
        RaiseTrainingTexts();
        TrainingMapRevision++;
    }

    partial void OnSelectedUnionInviteChanged(UnionNameRow? value)
    {
        if (value is not null)
            UnionInviteInput = value.Entry;
    }

    partial void OnSelectedUnionAcceptChanged(UnionNameRow? value)
    {
        if (value is not null)
            UnionAcceptInput = value.Entry;
    }

    /// <summary>
    /// UnionHasMessage and UnionNameTestResult depend on these strings and are raised here so
    /// bindings re-read them.
    /// </summary>
    partial void OnUnionMessageChanged(string value) => OnPropertyChanged(nameof(UnionHasMessage));

    partial void OnUnionNameTestChanged(string value) => OnPropertyChanged(nameof(UnionNameTestResult));
}
