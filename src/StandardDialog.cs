/*
 * Builds a modal dialog overlay entirely in code and drives it from keyboard and joypad input.
 * _Ready creates a full-screen shade and a centred panel holding a title, message, supporting
 * text, optional custom content, two buttons and a hidden footer. Present fills these in, stores
 * the confirm and cancel callbacks, and focuses a default control. While the dialog is open,
 * TrapFocus, _Process and _Input keep focus inside it and route input to Confirm, Cancel or
 * Dismiss. Each of these ends in Close, which clears the callbacks, hides the dialog, raises
 * Closed and restores the earlier focus.
 */
using Godot;using System;namespace CyberHacker.UI;
public partial class StandardDialog:Control {public Button PrimaryAction{get;private set;}public Button SecondaryAction{get;private set;}public VBoxContainer CustomContent{get;private set;}public bool UseCustomContent{get;set;}public bool RequireExplicitChoice{get;set;}public Label FooterText{get;private set;}public event Action Closed;public DialogVariant Variant{get;private set;}protected Label Heading=>_title;protected PanelContainer DialogPanel=>_panel;Label _title,_message,_support;PanelContainer _panel;Func<bool>_confirm;Action _cancel;Control _previousFocus;bool _handling,_open;
/// <summary>
/// The root and the shade both stop the mouse, so clicks never reach controls underneath. The
/// centre container ignores the mouse so clicks outside the panel land on the shade. Cancel is
/// added before Continue, so with End alignment the primary button sits rightmost.
/// </summary>
public override void _Ready(){ZIndex=100;SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);MouseFilter=MouseFilterEnum.Stop;Hide();var shade=new ColorRect{Color=new Color(.005f,.012f,.025f,.86f),MouseFilter=MouseFilterEnum.Stop};AddChild(shade);shade.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);var center=new CenterContainer{MouseFilter=MouseFilterEnum.Ignore};AddChild(center);center.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);_panel=new PanelContainer{CustomMinimumSize=new Vector2(600,0),MouseFilter=MouseFilterEnum.Stop};center.AddChild(_panel);var content=new VBoxContainer();content.AddThemeConstantOverride("separation",20);_panel.AddChild(content);_title=Text(content,"Title",26);_message=Text(content,"Message",19);_support=Text(content,"SupportingText",16);CustomContent=new VBoxContainer{Visible=false};content.AddChild(CustomContent);CustomContent.AddThemeConstantOverride("separation",16);var buttons=new HBoxContainer{Alignment=BoxContainer.AlignmentMode.End};buttons.AddThemeConstantOverride("separation",16);content.AddChild(buttons);SecondaryAction=new SharedButton{Name="Cancel",Text="CANCEL",Kind=SharedButtonKind.Secondary};buttons.AddChild(SecondaryAction);PrimaryAction=new SharedButton{Name="Continue",Text="CONTINUE"};buttons.AddChild(PrimaryAction);FooterText=Text(content,"Footer",16);FooterText.Hide();
// TrapFocus listens on the shared viewport, and _ExitTree removes this handler.
PrimaryAction.Pressed+=Confirm;SecondaryAction.Pressed+=Cancel;GetViewport().GuiFocusChanged+=TrapFocus;}
public static StyleBox Frame(DialogVariant variant=DialogVariant.Information)=>SharedArtwork.Padding(32,28);
/// <summary>
/// Creates a word-wrapping label with the given font size that ignores the mouse, and adds it to
/// the parent.
/// </summary>
static Label Text(Node parent,string name,int size){var label=new Label{Name=name,AutowrapMode=TextServer.AutowrapMode.WordSmart,MouseFilter=MouseFilterEnum.Ignore};label.AddThemeFontSizeOverride("font_size",size);parent.AddChild(label);return label;}
/// <summary>
/// A call made while the dialog is open is dropped, not queued. An empty message or supporting text
/// hides its label, and a null secondary hides the cancel button. When RequireExplicitChoice is
/// set, the primary button gets Secondary styling so neither choice looks preferred.
/// </summary>
public void Present(DialogVariant variant,string title,string message,string supportingText,string primary,string secondary,Func<bool>confirm,Action cancel=null){if(_open)return;Variant=variant;_previousFocus=GetViewport().GuiGetFocusOwner();_title.Text=title;_message.Text=message;_support.Text=supportingText;_support.Visible=supportingText.Length>0;_panel.AddThemeStyleboxOverride("panel",Frame(variant));SharedArtwork.Frame(_panel,"res://Assets/Images/UI/Dialogs/"+(variant==DialogVariant.Destructive?"warning_dialog.png":"standard_dialog.png"),32,false,.5f);((SharedButton)PrimaryAction).SetKind(RequireExplicitChoice?SharedButtonKind.Secondary:variant==DialogVariant.Destructive?SharedButtonKind.Destructive:SharedButtonKind.Primary);_title.FocusMode=RequireExplicitChoice?FocusModeEnum.All:FocusModeEnum.None;PrimaryAction.Text=primary;SecondaryAction.Text=secondary??"";SecondaryAction.Visible=secondary!=null;_message.Visible=message.Length>0;CustomContent.Visible=UseCustomContent;_confirm=confirm;_cancel=cancel;_open=true;_handling=false;MoveToFront();Show();DefaultFocus().GrabFocus();}
/// <summary>
/// With RequireExplicitChoice, the title takes focus so no button is preselected. Otherwise the
/// cancel button takes focus when shown, so an accept press right after opening does not confirm.
/// </summary>
Control DefaultFocus()=>RequireExplicitChoice?_title:SecondaryAction.Visible?SecondaryAction:PrimaryAction;
/// <summary>
/// Dismiss closes the dialog without running either callback, and does nothing while a confirm
/// callback is running.
/// </summary>
public void Dismiss(){if(_open&&Visible&&!_handling)Close();}
/// <summary>
/// A control on a higher canvas layer, such as another overlay, may hold focus. A node with no
/// canvas layer counts as layer 0.
/// </summary>
bool AboveDialog(Control focused)=>IsInstanceValid(focused)&&(focused.GetCanvasLayerNode()?.Layer??0)>(GetCanvasLayerNode()?.Layer??0);
void TrapFocus(Control focused){if(_open&&Visible&&!AboveDialog(focused)&&!IsAncestorOf(focused))DefaultFocus().GrabFocus();}
public override void _Process(double delta){if(_open&&Visible&&GetViewport().GuiGetFocusOwner()==null)DefaultFocus().GrabFocus();}
/// <summary>
/// _handling blocks re-entry while the callback runs. If the callback returns false, the dialog
/// stays open, and a null callback counts as true. The dialog closes only if it still exists and is
/// in the tree after the callback.
/// </summary>
public void Confirm(){if(!_open||_handling||!Visible)return;_handling=true;try{if((_confirm?.Invoke()??true)&&IsInstanceValid(this)&&IsInsideTree())Close();}finally{_handling=false;}}
/// <summary>
/// The callback is captured first because Close clears _cancel. It then runs after the dialog is
/// hidden and Closed has fired.
/// </summary>
public void Cancel(){if(!_open||_handling||!Visible)return;Action cancel=_cancel;Close();cancel?.Invoke();}
void Close(){_open=false;_confirm=null;_cancel=null;Hide();Closed?.Invoke();if(IsInstanceValid(_previousFocus)&&_previousFocus.IsInsideTree()&&_previousFocus.IsVisibleInTree())_previousFocus.GrabFocus();}
/// <summary>
/// For explicit-choice joypad input, ui_cancel dismisses without callbacks. From the title, left,
/// down or focus_next moves to Cancel, and right, up or focus_prev moves to Continue. Accept on the
/// title is swallowed, and other joypad events pass through. Keys follow the same rules, with
/// echoes consumed but ignored.
/// </summary>
public override void _Input(InputEvent input){if(!_open||!Visible||AboveDialog(GetViewport().GuiGetFocusOwner()))return;if(RequireExplicitChoice&&input is InputEventJoypadButton or InputEventJoypadMotion){if(input.IsActionPressed("ui_cancel")){GetViewport().SetInputAsHandled();Dismiss();return;}if(GetViewport().GuiGetFocusOwner()==_title){if(input.IsActionPressed("ui_left")||input.IsActionPressed("ui_down")||input.IsActionPressed("ui_focus_next")){GetViewport().SetInputAsHandled();SecondaryAction.GrabFocus();return;}if(input.IsActionPressed("ui_right")||input.IsActionPressed("ui_up")||input.IsActionPressed("ui_focus_prev")){GetViewport().SetInputAsHandled();PrimaryAction.GrabFocus();return;}if(input.IsActionPressed("ui_accept"))GetViewport().SetInputAsHandled();}return;}if(input is not InputEventKey key||!key.Pressed)return;if(RequireExplicitChoice&&input.IsActionPressed("ui_cancel")){GetViewport().SetInputAsHandled();if(!key.Echo)Dismiss();return;}if(RequireExplicitChoice&&GetViewport().GuiGetFocusOwner()==_title){GetViewport().SetInputAsHandled();if(key.Echo)return;if(input.IsActionPressed("ui_focus_next")||input.IsActionPressed("ui_left")||input.IsActionPressed("ui_down"))SecondaryAction.GrabFocus();else if(input.IsActionPressed("ui_focus_prev")||input.IsActionPressed("ui_right")||input.IsActionPressed("ui_up"))PrimaryAction.GrabFocus();return;}
// With custom content, only Escape is intercepted so the other keys reach the custom controls.
// Otherwise every key press is consumed. ui_cancel confirms when no cancel button is shown, and
// any navigation key toggles focus between the two buttons.
if(UseCustomContent){if(key.Keycode==Key.Escape){GetViewport().SetInputAsHandled();if(!key.Echo)Cancel();}return;}GetViewport().SetInputAsHandled();if(key.Echo)return;if(input.IsActionPressed("ui_cancel")){if(SecondaryAction.Visible)Cancel();else Confirm();}else if(input.IsActionPressed("ui_accept")){if(GetViewport().GuiGetFocusOwner()==SecondaryAction)Cancel();else Confirm();}else if(input.IsActionPressed("ui_focus_next")||input.IsActionPressed("ui_focus_prev")||input.IsActionPressed("ui_left")||input.IsActionPressed("ui_right")||input.IsActionPressed("ui_up")||input.IsActionPressed("ui_down"))(SecondaryAction.Visible&&GetViewport().GuiGetFocusOwner()==PrimaryAction?SecondaryAction:PrimaryAction).GrabFocus();}
public override void _ExitTree(){GetViewport().GuiFocusChanged-=TrapFocus;_open=false;_confirm=null;_cancel=null;}}
