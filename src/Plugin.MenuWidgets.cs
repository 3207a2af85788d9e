/*
 * Builds and runs the plugin's Unity UI: one canvas under Jotunn's CustomGUIFront that holds an XP
 * HUD, NPC markers, a nearby-NPC prompt and a scrollable menu panel with tab rows and a footer.
 * LateUpdate decides each frame which parts are needed, creates the hierarchy on demand through
 * EnsureUi, refreshes the HUD twice a second and rebuilds the menu only when uiDirty is set. Menu
 * widgets stack rows downward through Row and its rowY cursor, while NavTabs stacks tab rows and
 * FinishNavigation shrinks the scroll area to fit below them. Buttons built with refresh on run
 * through Guard, which checks readiness and admin rights, then invalidates markers and marks the
 * UI dirty. An exception in LateUpdate closes the menu, disposes the canvas and blocks retries for
 * ten seconds.
 */
namespace QuestForge;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public partial class Plugin : BaseUnityPlugin {
    /// <summary>
    /// Editor for a quest's rewards; every widget writes straight back into d through its setter
    /// lambda, and reward items are paged three at a time.
    /// </summary>
    private void BuildRewardEditor(Quest d) {
        Label("Guaranteed rewards", true);
        // Number only calls the setter for text that parses as an int, and it clamps the value to
        // the given range first.
        Number("XP", d.xp, v => d.xp=v, 0, 1_000_000_000);
        Number("Gold (Coins) — always awarded", d.gold, v => d.gold=v, 0, 10_000);
        Number("Free skill points", d.points, v => d.points=v, 0, 1_000_000_000);
        Pick("Direct skill", d.skill, GameApi.Skills(), v => d.skill=v);
        Number("Skill levels (0=none)", d.skillLevels, v => d.skillLevels=v, 0,100);
        SectionLine(); Label("Item rewards", true);
        ToggleField("Optional — player chooses one item", d.optionalRewards, v => d.optionalRewards=v);
        Label(d.optionalRewards ? "Choose ONE item. Gold, XP and skills are always awarded." : "All listed items are awarded.", false, 66);
        var items = d.rewardItems;
        // Keeps the page inside the list after removals. With 7 items the last page is (7-1)/3 =
        // 2. With 0 items, (0-1)/3 truncates to 0, so the page stays 0.
        rewardPage = Mathf.Clamp(rewardPage, 0, Math.Max(0,(items.Count-1)/3));
        // The 24 here matches the cap that the add button checks; shown is the current page's
        // slice of up to three items.
        Label($"{items.Count} / {24} reward items"); var shown = items.Skip(rewardPage*3).Take(3).ToArray();
        for(var i=0;i<shown.Length;i++){ var f=shown[i]; SectionLine();
            // A blank prefab shows a prompt instead of an icon preview, since there is nothing to
            // resolve a name or icon for.
            if(string.IsNullOrWhiteSpace(f.prefab)) Label("New item — choose an item below", true, 44); else IconTextRow("Reward preview", f.prefab, MerchantItemName(f.prefab)+" ("+f.prefab+")", 44);
            // Gold entries are filtered out of the item catalog because gold is set through the
            // separate Gold field above. Amount is held between 1 and 10,000.
            Pick("Item", f.prefab, GameApi.Catalog("item").Where(x => !RewardRules.IsGold(x)), v => f.prefab=v); Number("Amount", f.amount, v=>f.amount=v, 1, 10_000);
            // MarkUiDirty() asks for a scroll reset. Guard's later MarkUiDirty(false) cannot
            // cancel that, because resetScroll is OR-ed.
            Btn("Remove item", () => { items.Remove(f); MarkUiDirty(); });
        }
        // The pager appears only once there is a second page, that is, from 4 items on.
        if(items.Count>3) Pages(items.Count,3,rewardPage,v=>rewardPage=v);
        // After adding, the view jumps to the page holding the new item: going from 6 to 7 items
        // moves to page (7-1)/3 = 2.
        if(items.Count < 24) Btn("+ Add reward item", () => { items.Add(new RewardItem()); rewardPage=(items.Count-1)/3; MarkUiDirty(); });
    }
    /// <summary>
    /// Player-facing reward view. canChoose turns optional items into selectable rows; otherwise
    /// they are only listed.
    /// </summary>
    private void RenderRewards(Quest q, bool canChoose) {
        // Gold and items come from RewardRules rather than from the quest fields directly, so the
        // view shows what those rules yield.
        var items=RewardRules.Items(q); long coins=RewardRules.Gold(q);
        // The guaranteed section is drawn only when at least one of XP, points, skill levels or
        // gold is positive.
        if(q.xp>0||q.points>0||q.skillLevels>0||coins>0) {
            Label("Guaranteed rewards", true);
            if(coins>0) IconTextRow("Gold reward", "Coins", coins+" Gold (Coins)", 38);
            if(q.xp>0) Label(q.xp+" XP"); if(q.points>0) Label(q.points+" skill point(s)"); if(q.skillLevels>0) Label("+"+q.skillLevels+" "+q.skill);
        }
        if(items.Count>0) {
            bool choice=RewardRules.NeedsChoice(q);
            Label(choice ? "Choose one item reward" : "Item rewards (receive all)", true);
            // When the view moves to another quest, the stored choice resets to -1 (none), so a
            // selection never carries over between quests.
            if(choice && canChoose && rewardChoiceQuest != q.id) { rewardChoiceQuest=q.id; rewardChoice=-1; }
            // n is copied into index so each button's closure keeps its own position. Null entries
            // are skipped but still count toward that position, so rewardChoice always indexes the
            // list returned by RewardRules.Items.
            for(var n=0;n<items.Count;n++){ int index=n; var item=items[n]; if(item==null) continue;
                string itemText=item.amount+" x "+MerchantItemName(item.prefab);
                // Clicking records both the quest id and the index, then rebuilds with
                // MarkUiDirty(false) so the scroll position stays where it is.
                if(choice && canChoose){ bool selected=rewardChoice==index; IconButtonRow("Reward choice", item.prefab, (selected?"[X] ":"[ ] ")+itemText, () => { rewardChoiceQuest=q.id; rewardChoice=index; MarkUiDirty(false); }, false, selected, 42); }
                else IconTextRow("Reward item", item.prefab, itemText, 40);
            }
            // When a choice is required but not allowed here, the items are only listed, with this
            // hint below them.
            if(choice && !canChoose) Label("Select your item at quest turn-in.", false, 48);
        }
        // Shown only when both sections above were skipped.
        if(q.xp==0 && q.points==0 && q.skillLevels==0 && coins==0 && items.Count==0) Label("No additional reward.");
    }
    /// <summary>
    /// resetScroll is OR-ed, so one request to jump to the top survives any later calls that pass
    /// false.
    /// </summary>
    private void MarkUiDirty(bool top = true) { uiDirty = true; resetScroll |= top; }
    /// <summary>
    /// Reports whether keyboard focus sits in an InputField while a menu tab is open. The selected
    /// object is read through GameApi.Get rather than the property directly.
    /// </summary>
    private bool TextEntryActive() {
        if(tab == "" || menuRoot == null) return false;
        var current = EventSystem.current; var selected = current == null ? null : GameApi.Get(current, "currentSelectedGameObject") as GameObject;
        return selected != null && selected.GetComponent<InputField>() != null;
    }
    /// <summary>
    /// Hides the menu without destroying it. Clearing loggedTab makes the next open log again, and
    /// clearing footerAction drops any pending Save action.
    /// </summary>
    private void HideMenu() {
        loggedTab = ""; footerAction=null;
        try { var events = EventSystem.current; var selected = events == null ? null : GameApi.Get(events, "currentSelectedGameObject") as GameObject;
            // Walks up from the selected object's parents and clears the EventSystem selection
            // only if that object lies inside menuRoot. The argument array holds a single null.
            // Focus outside the menu is left alone.
            if(selected != null && menuRoot != null) { for(var t = selected.transform; t != null; t = t.parent) if(t == menuRoot.transform) { GameApi.Try(events, "SetSelectedGameObject", new object[1]); break; } }
        } catch(Exception e) { Logger.LogWarning("QuestForge UI deselect: " + e.Message); }
        // Both objects are only deactivated, so the next open can reuse them without a rebuild.
        if(menuRoot != null) menuRoot.SetActive(false); if(fallbackEventSystem != null) fallbackEventSystem.SetActive(false);
        MarkUiDirty();
    }
    /// <summary>
    /// Tears the whole canvas down and nulls every root reference, so the next EnsureUi call builds
    /// everything again from scratch.
    /// </summary>
    private void DisposeUi() { ForgetLevelEffectUi(); footerAction=null; scrollbarTrack=null; ClearMarkers(); if(canvasRoot != null) { canvasRoot.SetActive(false); Destroy(canvasRoot); } if(fallbackEventSystem != null) { fallbackEventSystem.SetActive(false); Destroy(fallbackEventSystem); } canvasRoot=null; menuRoot=null; hudRoot=null; fallbackEventSystem=null; loggedTab=""; MarkUiDirty(); }
    /// <summary>
    /// Creates a UI node that takes its parent's layer so it renders with the rest of the GUI.
    /// SetParent with false keeps the local layout values rather than world position.
    /// </summary>
    private RectTransform Node(string name, Transform parent) { var go = new GameObject(name, typeof(RectTransform)); var rect = (RectTransform)go.transform; if(parent != null) { go.layer=parent.gameObject.layer; rect.SetParent(parent,false); } return rect; }
    /// <summary>
    /// Anchors are fractions of the parent rect and offsets are pixels from those anchors. For
    /// example, anchors (0,1) to (1,1) with offsets (16,-65) and (-16,-8) give a strip 16 px in
    /// from each side, between 8 and 65 px below the parent's top.
    /// </summary>
    private void Bounds(RectTransform r, Vector2 a, Vector2 b, Vector2 min, Vector2 max) { r.anchorMin=a; r.anchorMax=b; r.offsetMin=min; r.offsetMax=max; }
    /// <summary>
    /// Fills the parent inset by pad pixels on every side; pad 9 leaves a 9 px margin all round.
    /// </summary>
    private void Stretch(RectTransform r, float pad=0) => Bounds(r, Vector2.zero, Vector2.one, new Vector2(pad,pad), new Vector2(-pad,-pad));
    /// <summary>
    /// Raycasting is off by default so decorative images do not swallow clicks meant for controls
    /// beneath them.
    /// </summary>
    private Image ImageAt(RectTransform r, Color color, bool raycast=false) { var i=r.gameObject.AddComponent<Image>(); i.color=color; i.raycastTarget=raycast; return i; }
    private Text TextAt(RectTransform r, string text, int size, Color color, TextAnchor anchor=TextAnchor.MiddleLeft) { var t=r.gameObject.AddComponent<Text>(); t.font=uiFont; t.text=text??""; t.fontSize=size; t.color=color; t.alignment=anchor; t.raycastTarget=false; return t; }
    /// <summary>
    /// Joins object names from the root down, like "Root/Child/Leaf", for the attach log line.
    /// </summary>
    private static string UiPath(Transform t) { var names=new List<string>(); while(t!=null) { names.Add(t.gameObject.name); t=t.parent; } names.Reverse(); return string.Join("/",names); }
    /// <summary>
    /// Returns at once while the canvas is still parented to the current CustomGUIFront and has a
    /// menu. Otherwise it rebuilds, but refuses to do so while menu input is held. Its exceptions
    /// reach HandleUiFailure through LateUpdate.
    /// </summary>
    private void EnsureUi() {
        var front=GameApi.Get(jotunnGui,"CustomGUIFront") as GameObject;
        if(front==null||!front.activeInHierarchy) throw new InvalidOperationException("Jotunn CustomGUIFront is not available yet.");
        if(canvasRoot!=null&&canvasRoot.transform.parent==front.transform&&menuRoot!=null) return;
        if(menuInputHeld) throw new InvalidOperationException("Jotunn UI changed while a menu was open.");
        if(canvasRoot!=null) DisposeUi();
        // Tries the built-in legacy font first; if that fails, any loaded Font is used, and with
        // neither the build is aborted.
        try { uiFont=Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); } catch {}
        if(uiFont==null) uiFont=Resources.FindObjectsOfTypeAll<Font>().FirstOrDefault();
        if(uiFont==null) throw new InvalidOperationException("QuestForge: no usable Unity UI font");
        var root=Node("QuestForge UI", front.transform); canvasRoot=root.gameObject; Stretch(root); Logger.LogInfo("QuestForge UI attached to: "+UiPath(front.transform)+" layer="+front.layer+" font="+uiFont.name);
        markerLayer=Node("NPC Markers", root); Stretch(markerLayer); InvalidateMarkers();
        // HUD box anchored at bottom centre: 520 px wide and 60 px tall, 86 to 146 px above the
        // screen bottom.
        var hud=Node("HUD", root); hudRoot=hud.gameObject; Bounds(hud,new Vector2(.5f,0),new Vector2(.5f,0),new Vector2(-260,86),new Vector2(260,146));
        ImageAt(hud,ink); var levelText=Node("Level", hud); Bounds(levelText,Vector2.zero,Vector2.one,new Vector2(12,24),new Vector2(-12,-8)); hudText=TextAt(levelText,"",21,gold,TextAnchor.MiddleCenter); hudRoot.SetActive(false);
        // A 12 px tall track along the HUD's bottom edge, inset 12 px on each side.
        var track=Node("XP Track", hud); Bounds(track,new Vector2(0,0),new Vector2(1,0),new Vector2(12,8),new Vector2(-12,20)); ImageAt(track,buttonColor);
        // The fill stretches over the track; LateUpdate sets its width by moving anchorMax.x to
        // the XP fraction.
        bar=Node("XP Fill", track); Stretch(bar); ImageAt(bar,gold);
        CreateQuestNoticeUi(root);
        var near=Node("Nearby NPC", root); Bounds(near,new Vector2(.5f,.2f),new Vector2(.5f,.2f),new Vector2(-300,-24),new Vector2(300,24)); nearbyText=TextAt(near,"",22,gold,TextAnchor.MiddleCenter);
        // Default panel spans 66% of the width and 87% of the height. ApplyPanelTheme and
        // FitStoryPanel change these anchors per tab.
        var menu=Node("Menu", root); menuRoot=menu.gameObject; menuFrame=menu; Bounds(menu,new Vector2(.17f,.065f),new Vector2(.83f,.935f),Vector2.zero,Vector2.zero); ImageAt(menu,bronze,true);
        // Three stacked layers form the frame: bronze outside, ink inset 3 px and dark wood inset
        // 9 px. That leaves a 3 px bronze edge and a 6 px ink band.
        var bevel=Node("Dark wood frame", menu); Stretch(bevel,3); ImageAt(bevel,ink,true); var inset=Node("Inner rim", menu); Stretch(inset,9); ImageAt(inset,darkWood); menuRoot.SetActive(false);
        var header=Node("Header", menu); Bounds(header,new Vector2(0,1),new Vector2(1,1),new Vector2(16,-65),new Vector2(-16,-8));
        var title=Node("Title", header); Bounds(title,new Vector2(0,.35f),new Vector2(.84f,1),new Vector2(6,0),Vector2.zero); panelTitle=TextAt(title,"QUESTFORGE",30,gold);
        var subtitle=Node("Subtitle", header); Bounds(subtitle,Vector2.zero,new Vector2(.84f,.4f),new Vector2(6,0),Vector2.zero); panelSubtitle=TextAt(subtitle,"",16,pale);
        // refresh is false, so Close runs directly and skips Guard's checks and rebuild.
        var close=Node("Close", header); Bounds(close,new Vector2(.9f,.12f),Vector2.one,Vector2.zero,Vector2.zero); MakeButton(close,"X",() => Close(),false);
        var trim=Node("Header trim", menu); Bounds(trim,new Vector2(0,1),new Vector2(1,1),new Vector2(16,-69),new Vector2(-16,-67)); ImageAt(trim,bronze);
        navigation=Node("Tabs", menu);
        // Margins leave 60 px at the bottom for the footer, 42 px at the right for the scrollbar
        // and 75 px at the top for the header. FinishNavigation later lowers the top by navY.
        scrollArea=Node("Scroll", menu); var area=scrollArea; Bounds(area,Vector2.zero,Vector2.one,new Vector2(16,60),new Vector2(-42,-75));
        // Inertia is switched off through GameApi.Try instead of the property. Clamped movement
        // stops the content from being dragged past its ends.
        menuScroll=area.gameObject.AddComponent<ScrollRect>(); menuScroll.horizontal=false; menuScroll.vertical=true; menuScroll.scrollSensitivity=EffectiveScrollSpeed(); GameApi.Try(menuScroll, "set_inertia", false); menuScroll.movementType=ScrollRect.MovementType.Clamped;
        // RectMask2D clips content rows to the viewport so scrolled-out rows are not drawn over
        // the frame.
        var viewport=Node("Viewport", area); Stretch(viewport); pageBackground=ImageAt(viewport,darkWood,true); viewport.gameObject.AddComponent<RectMask2D>(); menuScroll.viewport=viewport;
        var footer=Node("Scroll controls", menu); Bounds(footer,new Vector2(0,0),new Vector2(1,0),new Vector2(16,12),new Vector2(-16,52));
        footerUp=Node("Page up", footer); MakeButton(footerUp,"Up",() => ScrollPage(1), false);
        footerDown=Node("Page down", footer); MakeButton(footerDown,"Down",() => ScrollPage(-1), false);
        // Save runs footerAction through Guard with top set, so a successful save also scrolls
        // back to the top. It stays hidden until SetFooterAction shows it.
        footerSave=Node("Save draft", footer); footerSaveText=MakeButton(footerSave,"Save",() => { if(footerAction!=null) Guard(footerAction, true); }, false, true); footerSave.gameObject.SetActive(false);
        // Anchored and pivoted at the top, so a taller content rect grows downward from the
        // viewport's top. The width is 28 px narrower than the viewport.
        content=Node("Content", viewport); content.anchorMin=new Vector2(0,1); content.anchorMax=new Vector2(1,1); content.pivot=new Vector2(.5f,1); content.anchoredPosition=Vector2.zero; content.sizeDelta=new Vector2(-28,0); menuScroll.content=content;
        CreateScrollBar(menu);
    }
    /// <summary>
    /// Scrolls by 85% of the visible height. With a 500 px viewport and 1500 px content, travel is
    /// 1000, so one press moves the normalized position by 0.425. A direction of 1 moves up,
    /// because 1 is the top.
    /// </summary>
    private void ScrollPage(int direction) {
        if(content == null || menuScroll == null) return;
        // Falls back to 500 px when the viewport rect cannot be read; Max(1) keeps the later
        // division finite.
        float viewport=GameApi.Get(menuScroll.viewport,"rect") is Rect r ? Math.Max(1,r.height) : 500;
        // When the content fits inside the viewport, travel is 1 and the result is simply clamped
        // to 0 or 1.
        float travel=Math.Max(1,content.sizeDelta.y-viewport);
        menuScroll.verticalNormalizedPosition=Mathf.Clamp01(menuScroll.verticalNormalizedPosition+direction*viewport/travel*.85f);
    }
    private void EnsureEvents() { if(EventSystem.current == null) throw new InvalidOperationException("Valheim EventSystem is not ready."); }
    /// <summary>
    /// Logs only the first failure, sets the next retry 10 s out, and disposes the UI in a finally
    /// block so teardown happens even if Close throws.
    /// </summary>
    private void HandleUiFailure(Exception e) { if(!uiFailureLogged) { uiFailureLogged=true; Logger.LogError("QuestForge UI failure (input released; retry throttled): " + e); } nextUiRetry=Time.unscaledTime+10f; try { Close(); } finally { DisposeUi(); } }
    private void LateUpdate() {
        try {
        bool gameplay = player!=null && !blocked && showHud.Value && !hudUiFailed;
        bool menuActive = player != null && !blocked && tab != "";
        bool markersNeeded=WantMarkers();
        bool noticesNeeded=WantQuestNotices();
        bool levelEffectNeeded=WantLevelEffect();
        // When nothing is wanted, the canvas is only deactivated and kept for later frames.
        if(!gameplay && !menuActive && !markersNeeded && !noticesNeeded && !levelEffectNeeded) { if(canvasRoot!=null && canvasRoot.activeSelf) canvasRoot.SetActive(false); return; }
        // During the retry cooldown nothing is built, and an open menu is closed so input is not
        // left captured.
        if(Time.unscaledTime<nextUiRetry) { if(menuActive) Close(); return; }
        // EnsureUi may rebuild the hierarchy here; the HUD follows the gameplay flag.
        EnsureUi(); if(!canvasRoot.activeSelf) canvasRoot.SetActive(true); if(hudRoot.activeSelf != gameplay) hudRoot.SetActive(gameplay);
        RenderQuestNotices(noticesNeeded);
        RenderLevelEffect(levelEffectNeeded);
        // HUD text and bar refresh at most every 0.5 s of unscaled time.
        if(gameplay && Time.unscaledTime>=nextHud) {
            nextHud=Time.unscaledTime+.5f; int need=Rules.Need(world,player.level);
            string text="Level "+player.level+"  |  "+(player.level>=world.maxLevel ? "MAX" : player.xp+" / "+need+" XP")+"  |  SP "+player.points;
            if(hudText.text!=text) hudText.text=text;
            // Fill fraction is xp / need. For example, 150 of 600 XP gives 0.25, and max level
            // always shows a full bar.
            Vector2 xpMax=new Vector2(player.level>=world.maxLevel?1:Mathf.Clamp01(player.xp/(float)need),1);
            // The anchors are written only when the value changes, so the RectTransform is not
            // touched on every tick.
            if(bar.anchorMax.x!=xpMax.x || bar.anchorMax.y!=xpMax.y) { bar.anchorMax=xpMax; bar.offsetMax=Vector2.zero; }
        }
        // Markers and the nearby prompt are hidden while a menu is open, even when markers are
        // wanted.
        if(markerLayer.gameObject.activeSelf!=(markersNeeded && !menuActive)) markerLayer.gameObject.SetActive(markersNeeded && !menuActive);
        if(nearbyText.gameObject.activeSelf!=(markersNeeded && !menuActive)) nearbyText.gameObject.SetActive(markersNeeded && !menuActive);
        // When markers are no longer wanted, existing ones are cleared once rather than just
        // hidden.
        if(markersNeeded && !menuActive) TickMarkers(); else if(!markersNeeded && markers.Count>0) ClearMarkers();
        // With no menu, the frame ends here, before the EventSystem check that only menus need.
        if(!menuActive) { if(menuRoot.activeSelf) menuRoot.SetActive(false); return; }
        EnsureEvents();
        // The frame that shows the menu also marks it dirty, so it is built before it is seen.
        if(!menuRoot.activeSelf) { menuRoot.SetActive(true); MarkUiDirty(); }
        if(uiDirty) BuildMenu();
        // Runs once per tab change: moves the canvas to last sibling so it draws above its
        // siblings, and logs the layout for diagnosis.
        if(loggedTab!=tab) { loggedTab=tab; GameApi.Try(canvasRoot.transform,"SetAsLastSibling"); Logger.LogInfo("QuestForge UI open: "+tab+" active="+menuRoot.activeInHierarchy+" rootRect="+GameApi.Get(canvasRoot.transform,"rect")+" menuRect="+GameApi.Get(menuRoot.transform,"rect")+" eventSystem="+(EventSystem.current!=null)); }
        } catch(Exception e) { HandleUiFailure(e); }
    }
    /// <summary>
    /// Wraps a UI action. It closes the menu if play is not ready, or if an admin tab is open
    /// without admin rights. On success it refreshes markers and rebuilds; a thrown exception
    /// becomes the status text and keeps the scroll position.
    /// </summary>
    private void Guard(Action action, bool top=false) {
        try {
            if(!ReadyToPlay()) { Close(); return; }
            if(tab=="Admin" || tab=="NPC Editor") { if(!CanAdmin()) { Close(); return; } }
            action(); InvalidateMarkers(); MarkUiDirty(top);
        } catch(Exception e) { status=e.Message; Logger.LogWarning(e.ToString()); MarkUiDirty(false); }
    }
    /// <summary>
    /// Returns the label Text so callers can relabel the button later, as SetFooterAction does with
    /// Save. A selected button gets a brighter fill, edge and text.
    /// </summary>
    private Text MakeButton(RectTransform r, string label, Action action, bool refresh=true, bool selected=false) {
        var image=ImageAt(r,selected ? new Color(.48f,.34f,.15f,1) : buttonColor,true);
        var button=r.gameObject.AddComponent<Button>(); button.targetGraphic=image;
        // Bronze edge: a 2 px strip near the button's bottom, inset 2 px at the sides.
        var edge=Node("Bronze edge", r); Bounds(edge,new Vector2(0,0),new Vector2(1,0),new Vector2(2,1),new Vector2(-2,3)); ImageAt(edge,selected ? gold : bronze);
        var textRect=Node("Text", r); Stretch(textRect,5); var text=TextAt(textRect,label,20,selected ? gold : pale,TextAnchor.MiddleCenter);
        button.onClick.AddListener(() => { if(refresh) Guard(action, false); else action(); }); return text;
    }
    /// <summary>
    /// rowY is the layout cursor from the content top. A 34 px row at rowY 0 spans 0 to 34 px, and
    /// rowY becomes 42 after the 8 px gap.
    /// </summary>
    private RectTransform Row(string name, float height) { var r=Node(name, content); Bounds(r,new Vector2(0,1),new Vector2(1,1),new Vector2(8,-rowY-height),new Vector2(-8,-rowY)); rowY+=height+8; return r; }
    /// <summary>
    /// The Talk tab uses dark ink colours to suit its parchment background; other tabs use gold
    /// headings and pale text.
    /// </summary>
    private void Label(string text, bool heading=false, float height=34) { var r=Row("Label",height); bool story=tab=="Talk"; TextAt(r,text,heading?24:20,story?(heading?new Color(.36f,.20f,.08f,1):parchmentInk):(heading?gold:pale)); }
    private void SectionLine() { var r=Row("Section rule",3); ImageAt(r,bronze); }
    /// <summary>
    /// Reads player.level, so it needs a player to be present.
    /// </summary>
    private void ApplyPanelTheme() {
        bool story=tab=="Talk"; pageBackground.color=story?parchment:darkWood;
        if(story) Bounds(menuFrame,new Vector2(.105f,.14f),new Vector2(.48f,.86f),Vector2.zero,Vector2.zero);
        else if(tab=="Journal") Bounds(menuFrame,new Vector2(.18f,.12f),new Vector2(.82f,.88f),Vector2.zero,Vector2.zero);
        else Bounds(menuFrame,new Vector2(.17f,.065f),new Vector2(.83f,.935f),Vector2.zero,Vector2.zero);
        panelTitle.text=story ? NpcName(talkId) : tab=="Journal" ? "QUEST JOURNAL" : tab=="NPC Editor" ? "NPC WORKSHOP" : "QUESTFORGE  /  WORLD EDITOR";
        panelSubtitle.text=story ? "QUESTS" : "Level "+player.level+"    |    Skill points "+player.points;
    }
    /// <summary>
    /// Sizes the Talk panel to its content: (rowY + navY + 150 px) over the canvas height, clamped
    /// to 30% to 72% and centred. For example, rowY 300 and navY 44 on a 1080 px canvas give 0.457,
    /// or anchors 0.27 to 0.73.
    /// </summary>
    private void FitStoryPanel() {
        if(tab!="Talk") return;
        // Larger dialogues get a taller but still modest parchment panel.
        if(!(GameApi.Get(canvasRoot.transform,"rect") is Rect canvas) || canvas.height<1) return;
        float fraction=Mathf.Clamp((rowY+150+navY)/canvas.height,.30f,.72f);
        Bounds(menuFrame,new Vector2(.105f,.5f-fraction*.5f),new Vector2(.48f,.5f+fraction*.5f),Vector2.zero,Vector2.zero);
        // The unclamped fraction fits exactly, so overflow can only be true once the fraction is
        // capped at 72%. Only then are Up and Down shown.
        bool overflow=rowY+150+navY>canvas.height*fraction+1;
        footerUp.gameObject.SetActive(overflow); footerDown.gameObject.SetActive(overflow);
        // With no overflow, Up and Down are hidden, so Save, when present, takes the whole footer.
        if(!overflow && footerAction != null) Bounds(footerSave,Vector2.zero,Vector2.one,Vector2.zero,Vector2.zero);
    }
    private void Btn(string label, Action a) => MakeButton(Row("Button",38), label, a);
    /// <summary>
    /// Adds a label row and then an input row 86 px tall when multi-line or 39 px otherwise.
    /// changed fires on every edit, not only on submit.
    /// </summary>
    private void Field(string label, string value, Action<string> changed, bool multi=false) {
        Label(label);
        var row=Row("Input", multi?86:39);
        var image=ImageAt(row,new Color(.05f,.06f,.07f,1),true);
        var textRect=Node("Input text", row); Stretch(textRect,8);
        var text=TextAt(textRect,"",20,pale,multi?TextAnchor.UpperLeft:TextAnchor.MiddleLeft);
        var input=row.gameObject.AddComponent<InputField>(); input.targetGraphic=image; input.textComponent=text;
        if(multi) input.lineType=InputField.LineType.MultiLineNewline;
        // The text is set before the listener is added, so filling in the initial value does not
        // call changed.
        input.text=value??""; input.onValueChanged.AddListener(v => changed(v));
    }
    /// <summary>
    /// Text that does not parse, including values beyond int range, is ignored. Parsed values are
    /// clamped, so "-5" with min 0 stores 0, while the box still shows what was typed.
    /// </summary>
    private void Number(string label, int value, Action<int> changed, int min=0, int max=1_000_000_000) => Field(label,value.ToString(),v=>{ if(int.TryParse(v,out var x)) changed(Mathf.Clamp(x,min,max)); });
    /// <summary>
    /// The closure captures the value from build time and passes its opposite; the rebuild after
    /// the click shows the new state.
    /// </summary>
    private void ToggleField(string label, bool value, Action<bool> changed) => Btn((value?"[X]  ":"[ ]  ")+label, () => changed(!value));
    /// <summary>
    /// Shows the current value, or "Choose..." when it is empty; clicking hands the options and
    /// callback to Choose.
    /// </summary>
    private void Pick(string label, string value, IEnumerable<string> options, Action<string> cb) { Label(label); Btn(string.IsNullOrEmpty(value)?"Choose...":Display(value), () => Choose(label,options,cb)); }


    /// <summary>
    /// Each call adds one row of tabs under the header, so nested tab sets stack downward and
    /// navY grows by 44 per row.
    /// </summary>
    private void NavTabs(string[] labels, string selected, Action<string> onSelect) {
        // Each row is 40 px tall with a 4 px gap before the next.
        var row=Node("Tab row", navigation); Bounds(row,new Vector2(0,1),new Vector2(1,1),new Vector2(0,-navY-40),new Vector2(0,-navY)); navY+=44;
        // Tabs split the row into equal widths. Selecting goes through Guard, because refresh is
        // true, and resets the scroll to the top.
        for(var i=0;i<labels.Length;i++) { string label=labels[i]; var r=Node("Tab "+label, row); Bounds(r,new Vector2(i/(float)labels.Length,0),new Vector2((i+1)/(float)labels.Length,1),new Vector2(2,0),new Vector2(-2,0)); MakeButton(r,label,() => { onSelect(label); MarkUiDirty(); },true,label==selected); }
    }
    /// <summary>
    /// Children are deactivated at once because Destroy only takes effect at the end of the frame.
    /// navY and footerAction are reset so a new build starts empty.
    /// </summary>
    private void ResetNavigation() { for(var i=navigation.childCount-1;i>=0;i--) { var c=navigation.GetChild(i); c.gameObject.SetActive(false); Destroy(c.gameObject); } navY=0; footerAction=null; }
    /// <summary>
    /// Up and Down share the footer with Save when a footer action is set, and fill it otherwise.
    /// </summary>
    private void FinishNavigation() {
        // Tabs sit under the 75 px header. With navY 88 they span 75 to 163 px from the top, and
        // the scroll area and scrollbar tops move down to 163 px to match.
        Bounds(navigation,new Vector2(0,1),new Vector2(1,1),new Vector2(16,-75-navY),new Vector2(-16,-75));
        Bounds(scrollArea,Vector2.zero,Vector2.one,new Vector2(16,60),new Vector2(-42,-75-navY));
        if(scrollbarTrack!=null) Bounds(scrollbarTrack,new Vector2(1,0),Vector2.one,new Vector2(-38,60),new Vector2(-16,-75-navY));
        float split=footerAction!=null ? .4f : 1f;
        // With a footer action, Up takes 0 to 0.2, Down 0.2 to 0.4 and Save 0.4 to 1 of the footer
        // width. Without one, Up and Down split it in half.
        Bounds(footerUp,Vector2.zero,new Vector2(split/2,1),Vector2.zero,new Vector2(-4,0)); Bounds(footerDown,new Vector2(split/2,0),new Vector2(split,1),new Vector2(4,0),new Vector2(footerAction!=null?-4:0,0)); Bounds(footerSave,new Vector2(split,0),Vector2.one,new Vector2(4,0),Vector2.zero);
        footerUp.gameObject.SetActive(true); footerDown.gameObject.SetActive(true); footerSave.gameObject.SetActive(footerAction!=null);
    }
    /// <summary>
    /// Shows Save with the given label; ResetNavigation and HideMenu clear the action again.
    /// </summary>
    private void SetFooterAction(string label, Action action) { footerAction=action; footerSaveText.text=label; footerSave.gameObject.SetActive(true); }
    /// <summary>
    /// Binds the ScrollSpeed entry under Interface with a default of 30.
    /// </summary>
    private void LoadScrollSettings() => scrollSpeed = Config.Bind("Interface", "ScrollSpeed", 30f, "Mouse wheel scroll speed of the menus.");
    /// <summary>
    /// Keeps scroll sensitivity between 1 and 200 whatever value the config holds.
    /// </summary>
    private float EffectiveScrollSpeed() => Mathf.Clamp(scrollSpeed.Value, 1, 200);
    /// <summary>
    /// The bar fills the 42 px margin right of the scroll area. Unity's Scrollbar drags its handle
    /// and keeps it in step with menuScroll both ways.
    /// </summary>
    private void CreateScrollBar(RectTransform menu) {
        // The track is 22 px wide, 16 to 38 px in from the menu's right edge, with the same top
        // and bottom margins as the scroll area.
        scrollbarTrack=Node("Scroll bar", menu); Bounds(scrollbarTrack,new Vector2(1,0),Vector2.one,new Vector2(-38,60),new Vector2(-16,-75)); ImageAt(scrollbarTrack,ink,true);
        var area=Node("Sliding area", scrollbarTrack); Stretch(area,2); var handle=Node("Handle", area); Stretch(handle);
        // BottomToTop matches the ScrollRect, where a normalized position of 1 is the top.
        var scrollbar=scrollbarTrack.gameObject.AddComponent<Scrollbar>(); scrollbar.handleRect=handle; scrollbar.targetGraphic=ImageAt(handle,bronze,true); scrollbar.direction=Scrollbar.Direction.BottomToTop;
        menuScroll.verticalScrollbar=scrollbar;
    }
    /// <summary>
    /// Reads the three key bindings once; later edits to the config are not seen until this runs
    /// again.
    /// </summary>
    private void LoadKeys() { talkKey = Config.Bind("Keys", "Talk", KeyCode.E, "Talk to or trade with the NPC you look at (the game's Use key).").Value; adminKey = Config.Bind("Keys", "Admin", KeyCode.F7, "Open the world editor (host only).").Value; journalKey = Config.Bind("Keys", "Journal", KeyCode.J, "Open the quest journal.").Value; }
    /// <summary>
    /// Setting a config value writes the .cfg file, so each change is kept at once.
    /// </summary>
    private void InterfaceSettings() {
        // Each toggle writes the ConfigEntry straight away.
        Label("Interface", true); Label("Changes apply at once and are saved to the config file.", false);
        ToggleField("XP HUD", showHud.Value, v => showHud.Value=v);
        ToggleField("NPC markers and talk prompt", showMarkers.Value, v => showMarkers.Value=v);
        ToggleField("Quest helper map pins", showQuestHelper.Value, v => showQuestHelper.Value=v);
        ToggleField("Quest progress notices", showQuestNotices.Value, v => showQuestNotices.Value=v);
        ToggleField("Level-up effect", showLevelEffect.Value, v => showLevelEffect.Value=v);
        ToggleField("Quest event sounds", questSoundsEnabled.Value, v => questSoundsEnabled.Value=v);
        ToggleField("Level-up sound", levelUpSoundEnabled.Value, v => levelUpSoundEnabled.Value=v);
        ToggleField("NPC animation", animateNpcs.Value, v => animateNpcs.Value=v);
        // Besides saving, the new speed goes straight to the live ScrollRect, clamped the same
        // way.
        Number("Menu scroll speed (1-200)", Mathf.RoundToInt(EffectiveScrollSpeed()), v => { scrollSpeed.Value=v; menuScroll.scrollSensitivity=EffectiveScrollSpeed(); }, 1, 200);
    }
    /// <summary>
    /// Returns the quest editor to its General section with the first objective, the first reward
    /// page and no pending delete.
    /// </summary>
    private void ResetQuestSection() { questSection = "General"; objectiveIndex = 0; rewardPage = 0; deleteQuestId = ""; }
}
