using CommunityToolkit.Mvvm.ComponentModel;

namespace ZalreTor.ViewModels;

// One line of the setup page — what a person actually reads. So the labels are
// plain and certain, not the status.json keys read aloud.
public partial class SetupStep : ObservableObject
{
    public SetupStep(string label, double weight, string note)
    {
        Label = label;
        Weight = weight;
        Note = note;
    }

    public string Label { get; }
    public double Weight { get; }                 // share of the whole bar
    [ObservableProperty] private string _note;    // "" until there is shortcut detail for it
    [ObservableProperty]
    private string _state = "next";

    /// <summary>
    /// Mark and the flags derive from State, so each change must announce them too or bound views
    /// keep the old mark.
    /// </summary>
    partial void OnStateChanged(string value)
    {
        OnPropertyChanged(nameof(Mark));
        OnPropertyChanged(nameof(IsDone));
        OnPropertyChanged(nameof(IsNow));
        OnPropertyChanged(nameof(IsNext));
    }

    /// <summary>
    /// Any other state, not only "next", shows the empty circle.
    /// </summary>
    public string Mark => State switch { "done" => "✓", "now" => "●", _ => "○" };
    public bool IsDone => State == "done";
    public bool IsNow => State == "now";
    public bool IsNext => State == "next";
}
