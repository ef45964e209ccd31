/*
 * A node in a mastery tree view model. Its identity (kind, mastery, branch, chain, optional
 * series, title, icon) is fixed in the constructor, and the Children collection links nodes into
 * the tree. Check and plan results are assigned later from within the assembly, and Decision is
 * read from them. Display state is exposed as notifying properties so a bound view refreshes when
 * it changes.
 */
namespace TallaRa.ViewModels;

using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Alrorex.GameData;

public sealed partial class MasteryTreeNode : ObservableObject
{
    public MasteryTreeNode(
        MasteryTreeNodeKind kind,
        MasteryEntry mastery,
        MasteryBranch branch,
        SkillChain chain,
        string title,
        string icon,
        SkillSeries? series = null)
    {
        this.Kind = kind;
        this.Mastery = mastery;
        this.Branch = branch;
        this.Chain = chain;
        this.Series = series;
        this.Title = title;
        this.Icon = icon;
    }

    public MasteryTreeNodeKind Kind { get; }
    public MasteryEntry Mastery { get; }
    public MasteryBranch Branch { get; }
    public SkillChain Chain { get; }
    public SkillSeries? Series { get; }
    public string Title { get; }
    public string Icon { get; }

    /// <summary>
    /// Get-only, so the tree is built by adding to this collection rather than replacing it, which
    /// keeps bindings to it valid.
    /// </summary>
    public ObservableCollection<MasteryTreeNode> Children { get; } = [];

    /// <summary>
    /// Null until code in this assembly assigns it, so Decision falls through to MasteryCheck in
    /// that case.
    /// </summary>
    public SkillLearnCheck? SkillCheck { get; internal set; }

    public MasteryLevelCheck? MasteryCheck { get; internal set; }

    public SkillChainPlan? SkillPlan { get; internal set; }

    /// <summary>The skill check's decision, else the mastery check's.</summary>
    public SpendDecision? Decision => this.SkillCheck?.Decision ?? this.MasteryCheck?.Decision;

    /// <summary>Title and, when set, the level label in one string.</summary>
    public string HeaderText => this.LevelLabel.Length > 0
        ? this.Title + " " + this.LevelLabel
        : this.Title;

    /// <summary>
    /// Walks depth first in pre-order, yielding this node and then each child's subtree in Children
    /// order. For a root with children A (holding A1) and B, it yields root, A, A1, B.
    /// </summary>
    public IEnumerable<MasteryTreeNode> SelfAndDescendants()
    {
        yield return this;

        foreach (var child in this.Children)
        {
            foreach (var node in child.SelfAndDescendants())
            {
                yield return node;
            }
        }
    }

    /// <summary>
    /// Includes this node itself when it is a skill node.
    /// </summary>
    public IEnumerable<MasteryTreeNode> SkillNodes() => this.SelfAndDescendants()
        .Where(n => n.Kind == MasteryTreeNodeKind.Skill);

    [ObservableProperty]
    private bool _isExpanded;

    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    private string _marker = string.Empty;

    [ObservableProperty]
    private string _levelText = string.Empty;

    /// <summary>
    /// The generated setter also raises a change for HeaderText, since that property is computed
    /// from LevelLabel and has no setter of its own.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HeaderText))]
    private string _levelLabel = string.Empty;

    /// <summary>
    /// SetProperty writes the property's backing field and raises PropertyChanged only when the new
    /// value differs from the stored one.
    /// </summary>
    public string TargetText { get => field; set => SetProperty(ref field, value); } = string.Empty;

    public MasteryAutoState AutoState { get; set => SetProperty(ref field, value); }

    public bool IsAuto { get; set => SetProperty(ref field, value); }

    public string AutoText { get => field; set => SetProperty(ref field, value); } = string.Empty;

    public string StateText { get => field; set => SetProperty(ref field, value); } = string.Empty;

    public bool Supported { get => field; set => SetProperty(ref field, value); }

    public string SupportText { get => field; set => SetProperty(ref field, value); } = string.Empty;

    public string ToolTip { get => field; set => SetProperty(ref field, value); } = string.Empty;

    public string ResultText { get => field; set => SetProperty(ref field, value); } = string.Empty;

    public MasteryNodeTone ResultTone { get => field; set => SetProperty(ref field, value); }

    public MasteryNodeTone Tone { get => field; set => SetProperty(ref field, value); }
}
