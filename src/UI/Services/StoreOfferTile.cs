/*
 * Builds one clickable store tile as a Godot button: a nine-patch background, a padded vertical
 * stack with artwork, name and a rarity/price line, or a centred SOLD label when no loot is given.
 * Configure builds the node tree and wires the press to a callback. ConfigureSale reuses that tree
 * for a sell listing and finds its parts by the node names Configure gave them, so Configure must
 * run first and keep those names. SetSelected swaps the background texture, and _Draw tints it for
 * sold, hovered or focused tiles and draws a highlight bar.
 */
using System;
using Godot;
using CyberHacker.Data;
using CyberHacker.Game;
using CyberHacker.UI.Combat;

namespace CyberHacker.UI.Services;
public partial class StoreOfferTile : Button
{
	public ServiceOffer Offer { get; private set; }
	public int Slot { get; private set; }
	/// <summary>
	/// A tile with no offer counts as sold, and that state decides its texture, tint and disabled
	/// input.
	/// </summary>
	public bool Sold => Offer == null;
	private NinePatchRect _surface;
	private bool _selected;

	public void Configure(int slot,ServiceOffer offer,LootItem loot,Action<Guid> select)
	{
		Slot=slot;Offer=offer;Name=$"Slot{slot}";SizeFlagsHorizontal=SizeFlags.ExpandFill;
		CustomMinimumSize=new Vector2(0,142);Flat=true;FocusMode=offer==null?FocusModeEnum.None:FocusModeEnum.All;
		Disabled=offer==null;
		foreach(var state in new[]{"normal","hover","pressed","hover_pressed","disabled","focus"})
			AddThemeStyleboxOverride(state,new StyleBoxEmpty());
		_surface=new NinePatchRect{MouseFilter=MouseFilterEnum.Ignore,
			TextureFilter=CanvasItem.TextureFilterEnum.LinearWithMipmaps,PatchMarginLeft=24,PatchMarginRight=24,
			PatchMarginTop=24,PatchMarginBottom=24};AddChild(_surface);
		_surface.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		var margin=new MarginContainer{Name="SafeArea",MouseFilter=MouseFilterEnum.Ignore};AddChild(margin);
		margin.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		// All four margins are set to 18 first; the following line then raises only the bottom to
		// 30, so that line must stay after this loop.
		foreach(var side in new[]{"left","right","top","bottom"})
			margin.AddThemeConstantOverride($"margin_{side}",18);
		margin.AddThemeConstantOverride("margin_bottom",30);var content=new VBoxContainer{Name="Content",MouseFilter=MouseFilterEnum.Ignore};
		margin.AddChild(content);content.AddThemeConstantOverride("separation",0);
		if(loot!=null)
		{
			var image=new TextureRect{Name="Artwork",Texture=CombatArtwork.Definition("Loot",loot.Id),
				ExpandMode=TextureRect.ExpandModeEnum.IgnoreSize,StretchMode=TextureRect.StretchModeEnum.KeepAspectCentered,
				CustomMinimumSize=new Vector2(0,40),SizeFlagsVertical=SizeFlags.ExpandFill,
				MouseFilter=MouseFilterEnum.Ignore,TextureFilter=CanvasItem.TextureFilterEnum.LinearWithMipmaps};
			CombatArtwork.ApplyLootMipmapFilter(image);
			content.AddChild(image);
			var name=AddText(content,loot.Name,14);name.AutowrapMode=TextServer.AutowrapMode.WordSmart;
			name.MaxLinesVisible=2;name.TextOverrunBehavior=TextServer.OverrunBehavior.TrimEllipsis;
			name.CustomMinimumSize=new Vector2(0,32);
			var rarity=AddText(content,$"{loot.Rarity.ToString().ToUpperInvariant()}  /  {loot.Price:N0} CR",12);
			rarity.Modulate=ServiceOfferView.RarityColor(loot.Rarity);
			rarity.Name="RarityCost";
			TooltipText=loot.Name;
			// The press hands over only the offer's id, not the tile itself.
			Pressed+=()=>select(offer.OfferId);
		}
		else
		{
			var sold=AddText(content,"SOLD",22);sold.SizeFlagsVertical=SizeFlags.ExpandFill;
			sold.VerticalAlignment=VerticalAlignment.Center;
		}
		AddChild(new FocusUnderline(this));
		SetSelected(false);
	}

	public void ConfigureSale(LootItem loot,int owned,int equipped,Action<string> select)
	{
		// The sale tile gets a fresh throwaway offer so it is not counted as sold, and the wrapper
		// ignores that id and reports the loot id.
		Configure(0,new ServiceOffer(Guid.NewGuid(),loot.Id,-1,null),loot,_=>select(loot.Id));
		Name="Sale_"+loot.Id;CustomMinimumSize=new Vector2(0,160);
		var content=GetNode<VBoxContainer>("SafeArea/Content");
		var rarity=GetNode<Label>("SafeArea/Content/RarityCost");
		// The sale price is half the list price with integer division, so a 251 CR item shows 125.
		rarity.Text=$"{loot.Rarity.ToString().ToUpperInvariant()} / {loot.Price/2:N0} CR";
		int rarityIndex=rarity.GetIndex();
		// The wrapper keeps the label's original height in the stack, so the label can be moved up
		// 10 pixels inside it without changing the column layout.
		var priceSlot=new Control{Name="RarityPriceSlot",CustomMinimumSize=new Vector2(0,
			rarity.GetCombinedMinimumSize().Y),MouseFilter=MouseFilterEnum.Ignore};
		content.RemoveChild(rarity);content.AddChild(priceSlot);content.MoveChild(priceSlot,rarityIndex);
		priceSlot.AddChild(rarity);rarity.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		rarity.OffsetTop=-10;rarity.OffsetBottom=-10;
		var quantity=AddText(content,$"OWNED {owned} · EQUIPPED {equipped}",12);
		quantity.Name="SaleQuantity";
		// Amber marks a tile with nothing to sell: owned 2 and equipped 2 gives 0 available, which
		// the tooltip also shows by clamping at zero.
		quantity.Modulate=owned<=equipped?new Color("f1ba72"):new Color("b8d4dd");
		TooltipText=loot.Name+$"\nOwned: {owned}\nEquipped: {equipped}\nAvailable to sell: {Math.Max(0,owned-equipped)}\nSale: {loot.Price/2:N0} Credits";
	}

	static Label AddText(Node parent,string text,int size)
	{
		var label=new Label{Text=text,HorizontalAlignment=HorizontalAlignment.Center,MouseFilter=MouseFilterEnum.Ignore};
		label.AddThemeFontSizeOverride("font_size",size);parent.AddChild(label);return label;
	}

	public void SetSelected(bool selected)
	{
		_selected=selected;
		// A sold texture takes precedence over the selected one.
		_surface.Texture=GD.Load<Texture2D>("res://Assets/Images/Store/"+
			(Sold?"offer_slot_sold.png":selected?"offer_slot_selected.png":"offer_slot.png"));
		QueueRedraw();
	}

	public override void _Draw()
	{
		// Drawing can be requested before Configure has created the surface.
		if(_surface==null)return;
		// Values above 1 brighten the texture on hover or focus, and grey dims a sold tile.
		_surface.Modulate=Sold?new Color(.65f,.65f,.65f):HasFocus()||IsHovered()?new Color(1.15f,1.15f,1.15f):Colors.White;
		if(_selected)
			DrawLine(new Vector2(24,8),new Vector2(Size.X-24,8),new Color("75f5fa"),2f);
	}
}
