/*
 * Shows one subnet step by swapping the "Frame" texture and filling the "Text/Number" and
 * "Text/State" labels. Display chooses hacked, active or locked. DisplayFailed reuses Display and
 * then overrides the state text, frame and color.
 */
using Godot;

namespace CyberHacker.UI.Menu;

public partial class MenuSubnetStep : Control {
  public int SubnetNumber { get; private set; }
  public string StateText { get; private set; } = "UNKNOWN";

  public void DisplayFailed(int number) {
    // Running Display first sets SubnetNumber and the number label before the failed look
    // overrides the rest.
    Display(number, completed:false, active:false);
    StateText = "FAILED";
    Modulate = Colors.White;
    GetNode<TextureRect>("Frame").Texture = GD.Load<Texture2D>("res://Assets/Images/Menu/Subnet/subnet_failed.png");
    GetNode<Label>("Text/State").Text = StateText;
    GetNode<Label>("Text/State").Modulate = new Color("ffaaa1");
    GetNode<Control>("Text").Show();
  }

  public void Display(int number, bool completed, bool active) {
    GetNode<Control>("Text").Show();
    SubnetNumber = number;
    // Completed outranks active, so (true, true) shows HACKED.
    StateText = completed ? "HACKED" : active ? "ACTIVE" : "UNKNOWN";
    string picture = completed ? "hacked" : active ? "active" : "locked";
    GetNode<TextureRect>("Frame").Texture = GD.Load<Texture2D>(
      $"res://Assets/Images/Menu/Subnet/subnet_{picture}.png");
    // Modulate tints the whole control, so locked steps are dimmed.
    Modulate = completed || active ? Colors.White : new Color(.65f,.72f,.77f,1);
    // "00" pads to two digits: 3 becomes "03".
    GetNode<Label>("Text/Number").Text = number.ToString("00");
    GetNode<Label>("Text/State").Text = StateText;
    GetNode<Label>("Text/State").Modulate = completed ? new Color("65ecad")
      : active ? new Color("7cffff") : new Color("a8b8c1");
  }
}
