/*
 * Builds a reward card for one program from children made by the BattleRewardsView helpers, placed
 * at fixed rects based on the current width. The name and effect labels shrink their font until
 * they fit. Pressing the choose button raises Chosen, and that button is enabled only while the
 * reward is pending.
 */
using CyberHacker.Data;
using CyberHacker.UI.Combat;
using Godot;
namespace CyberHacker.UI.Rewards;
public partial class RewardProgramView : Control {
  public string ProgramId { get; private set; } = "";
  public event System.Action Chosen;
  public void Configure(GameProgram program, bool pending, bool selected) {
    ProgramId = program.Id; float width = Size.X;
    BattleRewardsView.Art(this, "Artwork", CombatArtwork.Program(program), new(15,0,width-30,105));
    BattleRewardsView.Art(this, "PowerBadge", "res://Assets/Images/Combat/Frames/power_frame.png", new(width-47,0,42,42));
    // A non-null AllPowerMultiplier shows "X" in place of the cost; the Details text at 157
    // follows the same rule.
    if(program.AllPowerMultiplier is null) BattleRewardsView.Text(this, "Power", program.PowerCost.ToString(), new(width-47,0,42,42), 24);
    else BattleRewardsView.Text(this, "Power", "X", new(width-47,0,42,42), 24);
    Label name = BattleRewardsView.Text(this, "Name", program.Name, new(3,103,width-6,52), 25);
    // Starting at 25, each pass lowers the font by one and resets Size so the label is measured
    // again. The loop ends once the text fits within 52 pixels and two lines, or after size 17.
    for(int size=25; size>16 && (name.GetMinimumSize().Y>52 || name.GetLineCount()>2); name.AddThemeFontSizeOverride("font_size",--size), name.Size=new(width-6,52));
    // Covers the case where no shrink happened.
    name.Size=new(width-6,52);
    // Levels 1 to 3 become Roman numerals; any other level stays a number, so 4 gives "4".
    string level = program.Level switch {1=>"I",2=>"II",3=>"III",_=>program.Level.ToString()};
    BattleRewardsView.Text(this, "RarityLevel", program.Rarity.ToString().ToUpperInvariant()+" / LEVEL "+level, new(0,155,width,24), 19);
    string effect = PrimaryEffect(program);
    Label effectLabel = BattleRewardsView.Text(this, "Effect", effect, new(3,179,width-6,76), 22);
    // The effect may not wrap past its own newline count, and its font stops at 18.
    int lines = effect.Split('\n').Length;
    for(int size=22; size>18 && (effectLabel.GetMinimumSize().Y>76 || effectLabel.GetLineCount()>lines); effectLabel.AddThemeFontSizeOverride("font_size", --size), effectLabel.Size=new(width-6,76));
    effectLabel.Size=new(width-6,76);
    ProgramInfoButton info=new(){Name="Info",Card=this,Position=new(15,0),Size=new(20,20),ZIndex=2,Details=ProgramText.Details(program, program.AllPowerMultiplier is null ? program.PowerCost.ToString() : "X", PlayerText.Target(program.Targets))}; AddChild(info);
    BaseButton button=BattleRewardsView.Button(this, "Choose", selected ? "SELECTED" : "CHOOSE", new(18,257,width-36,40), selected?SharedButtonKind.Success:SharedButtonKind.Secondary); button.Disabled=!pending; button.Pressed+=()=>Chosen?.Invoke();
    // Cards that are neither pending nor selected are dimmed and made partly transparent.
    Modulate = (!pending && !selected) ? new(0.6f,0.68f,0.7f,.7f) : Colors.White;
  }
  static string PrimaryEffect(GameProgram program) => ProgramText.RewardSummary(program);
}
