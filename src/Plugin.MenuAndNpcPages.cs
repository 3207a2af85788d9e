/*
 * Builds the scrollable admin and NPC-editor menu by clearing every content row and redrawing it
 * from the current state each time the UI is marked dirty. BuildMenu picks what to draw in a fixed
 * order: an NPC deletion review first, then an asset browser or the paged picker opened by Choose,
 * then the page for the current tab. NPC and quest editors work on cloned drafts that only change
 * the world when the footer Save action runs. Deleting an NPC takes two steps: the dependent quest
 * set is captured when deletion is requested, shown for review, and checked again before the world
 * is saved and replaced.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace QuestForge
{
    public partial class Plugin : BaseUnityPlugin
    {
    /// <summary>
    /// Looks the value up as an NPC id first, then as a quest id; quests get their identity caption
    /// on the Admin and NPC Editor tabs and their plain name elsewhere, and an id matching neither
    /// is returned unchanged.
    /// </summary>
    string Display(string v) { Npc n = world.npcs.FirstOrDefault(x => x.id == v); if (n != null) return n.name; Quest q = world.quests.FirstOrDefault(x => x.id == v); if (q != null) return (tab == "Admin" || tab == "NPC Editor") ? QuestIdentity.Caption(q) : q.name; return v; }
    /// <summary>
    /// Duplicate options are dropped, and search and page are reset; the picker stays open until
    /// choices is set back to null by a pick or Cancel.
    /// </summary>
    void Choose(string title, IEnumerable<string> options, Action<string> cb) { ResetAssetBrowser(); choiceTitle=title; choices=options.Distinct().ToList(); search=""; choicePage=0; onChoice=cb; MarkUiDirty(true); }
    void BuildMenu()
    {
        // The scroll position and reset flag are read before being cleared below, so the rebuilt
        // list can return to the same spot or to the top.
        float oldScroll = menuScroll.verticalNormalizedPosition;
        bool wasTop = resetScroll;
        uiDirty = false; resetScroll = false;
        rowY = 8f;
        ResetNavigation();
        // Walks backwards because children are being removed; they are deactivated first because
        // Unity's Destroy only takes effect at the end of the frame, so stale rows would otherwise
        // stay visible alongside the new ones.
        for (int i = content.childCount - 1; i >= 0; i--) { UnityEngine.Transform c = content.GetChild(i); c.gameObject.SetActive(false); UnityEngine.Object.Destroy(c.gameObject); }
        ApplyPanelTheme();
        if (!string.IsNullOrEmpty(status)) { Label(status, false, 56f); }
        // A pending NPC deletion takes priority over any open picker or tab page, but only on the
        // tabs that can start one.
        if (deleteNpcId != "" && (tab == "Admin" || tab == "NPC Editor")) { NavTabs(new[]{"Cancel deletion"}, "", v => { deleteNpcId = ""; reviewedDeletionIds = null; status="Deletion cancelled."; }); BuildNpcDeletion(); }
        else if (choices != null && browserKind != "") { BrowserBackTab(); BuildAssetBrowser(); }
        else if (choices != null) {
            BrowserBackTab(); Label(choiceTitle,true,34);
            Field("Search (then click Filter)", search, v => search=v);
            Btn("Filter", () => { choicePage=0; MarkUiDirty(true); });
            // Case-insensitive match on either the shown text or the raw id; an empty search
            // matches every option because IndexOf of an empty string returns 0.
            string[] filtered = choices.Where(x=>Display(x).IndexOf(search,StringComparison.OrdinalIgnoreCase)>=0 || x.IndexOf(search,StringComparison.OrdinalIgnoreCase)>=0).ToArray();
            // Ceiling division by a page size of 30: 61 options give (61+29)/30 = 3 pages, and no
            // options still give 1 page; the clamp keeps the page valid after a filter shrinks the
            // list.
            int pages=Math.Max(1,(filtered.Length+29)/30); choicePage=Mathf.Clamp(choicePage,0,pages-1);
            Label("Page " + (choicePage + 1) + " / " + pages, false, 34);
            // The callback is copied and choices cleared before it runs, so a callback that opens
            // another Choose keeps its new picker open instead of having it closed afterwards.
            foreach(string item in filtered.Skip(choicePage*30).Take(30)) { string selected=item; Btn(Display(item), () => { Action<string> cb=onChoice; choices=null; cb(selected); MarkUiDirty(true); }); }
            if(choicePage>0) Btn("Previous",()=>{ choicePage--; MarkUiDirty(true);});
            if(choicePage+1<pages) Btn("Next",()=>{ choicePage++; MarkUiDirty(true);});
            Btn("Cancel", () => { choices=null; MarkUiDirty(true); });
        }
        else if (tab == "Admin") Admin();
        else if (tab == "Journal") Journal();
        else if (tab == "Talk") Talk();
        else if (tab == "NPC Editor") IndividualNpcEditor();
        FinishNavigation();
        // rowY starts at 8 for this build and serves as the content height; the scroll goes back
        // to the top when a reset was requested, otherwise to where it was.
        content.sizeDelta = new Vector2(-28, rowY); FitStoryPanel(); menuScroll.verticalNormalizedPosition = wasTop ? 1f : oldScroll;
    }

    void Admin() {
        // Detail pages highlight their parent tab, and leaving a detail page for its list clears
        // the status message.
        NavTabs(new[]{"NPCs","Quests","XP settings","Interface"}, adminPage == "NPC detail" ? "NPCs" : adminPage == "Quest detail" ? "Quests" : adminPage,
            v => { if ((v == "NPCs"&&adminPage=="NPC detail")||(v == "Quests"&&adminPage=="Quest detail")) status=""; adminPage=v; });
        if (adminPage == "NPCs") NpcEditor();
        else if (adminPage == "NPC detail") { NavTabs(new[]{"Directory","General","Model","Audio","Position","Merchant"}, npcSection, v=>{if(v=="Directory"){adminPage="NPCs"; status="";} else npcSection=v;}); NpcFields(); }
        else if (adminPage == "Quests") QuestOverview();
        else if (adminPage == "Quest detail") QuestFields(false);
        else if (adminPage == "Interface") InterfaceSettings();
        else XpEditor(); }

    /// <summary>
    /// Same ceiling division as the picker, e.g. total 17 with size 8 gives 3 pages; each button
    /// hands the neighbouring page number to change and then requests a rebuild.
    /// </summary>
    void Pages(int total,int size,int page,Action<int> change) { int pages=Math.Max(1,(total+size-1)/size); Label("Page " + (page + 1) + " / " + pages + " (" + total + ")", false, 34); if(page>0) Btn("Previous page",()=>{change(page-1);MarkUiDirty(true);}); if(page+1<pages) Btn("Next page",()=>{change(page+1);MarkUiDirty(true);}); }

    void NpcEditor() {
        Label("Create / manage NPCs",true,34);
        // A merchant is just a new NPC with the merchant flag set, opened on the Merchant section.
        Btn("+ Create merchant", () => { npcDraft=new Npc{name="Merchant",merchantEnabled=true}; questDraft=new Quest(); deleteNpcId=""; merchantEditPage=0; npcSection="Merchant"; adminPage="NPC detail"; status="Choose merchant model, stock and position before saving."; MarkUiDirty(true); });
        Btn("+ Create a NEW NPC", () => { npcDraft=new Npc(); questDraft=new Quest(); deleteNpcId=""; status="New NPC — choose name, model and position."; npcSection="General"; adminPage="NPC detail"; MarkUiDirty(true); });
        Field("Find NPC", npcFilter, v=>npcFilter=v);
        Btn("Filter NPCs", () => { directoryPage=0; MarkUiDirty(true); });
        Npc[] npcs = world.npcs.Where(n=>n.name.IndexOf(npcFilter,StringComparison.OrdinalIgnoreCase)>=0).OrderBy(n=>n.name).ToArray();
        // Largest page index is (count-1)/8, so 16 NPCs allow pages 0 and 1, and an empty list
        // stays on page 0.
        directoryPage=Mathf.Clamp(directoryPage,0,Math.Max(0,(npcs.Length-1)/8));
        // Editing a clone keeps unsaved changes out of the world; the quest draft is preset with
        // this NPC as giver and turn-in.
        foreach(Npc n in npcs.Skip(directoryPage*8).Take(8)) { Btn("Edit: " + n.name + " (" + n.model + ")" + (n.merchantEnabled ? " [Merchant]" : ""), () => { npcDraft=JsonCodec.Clone(n); questDraft=new Quest{giver=n.id,turnIn=n.id}; deleteNpcId=""; status="Editing existing NPC: " + n.name; npcSection="General"; adminPage="NPC detail"; MarkUiDirty(true); }); }
        Pages(npcs.Length,8,directoryPage,v=>directoryPage=v);
    }

    void IndividualNpcEditor() {
        if (!CanAdmin()) { return; }
        Npc n=world.npcs.FirstOrDefault(x=>x.id==talkId); if(n==null){Label("NPC not found.",false,34);return;}
        // Both the quest list and the quest editor highlight the Quests tab; any other tab returns
        // to the detail fields for that section.
        NavTabs(new[]{"General","Model","Audio","Position","Merchant","Quests"}, npcPage=="Quest editor" ? "Quests" : npcPage=="Quests" ? "Quests" : npcSection, v=>{ if(v=="Quests"){npcPage="Quests";} else {npcPage="Details";npcSection=v;} });
        Label(n.name + " — NPC editor",true,34);
        if(npcPage=="Details") NpcFields(); else if(npcPage=="Quests") NpcQuestList(n); else QuestFields(true);
    }

    void RequestNpcDeletion(string id) {
        // On the NPC Editor tab only the NPC currently being talked to can be deleted.
        if (!CanAdmin() || string.IsNullOrEmpty(id) || (tab == "NPC Editor" && talkId != id)) { return; }
        if (!world.npcs.Any(n => n.id == id)) { status = "NPC no longer exists."; return; }
        deleteNpcId = id;
        // Snapshot of the dependent quest ids, compared later to detect changes made after the
        // request.
        reviewedDeletionIds = Rules.NpcDeletionQuests(world, id);
        status = "";
        MarkUiDirty(true);
    }

    void BuildNpcDeletion() {
        string id = deleteNpcId;
        Npc npc = world.npcs.FirstOrDefault(n => n.id == id);
        Btn("Cancel / keep NPC", () => { deleteNpcId=""; reviewedDeletionIds=null; status="Deletion cancelled."; MarkUiDirty(true); });
        if (npc == null) { Label("NPC no longer exists.",false,34); return; }
        Label("Delete " + npc.name + "?",true,44);
        HashSet<string> ids = Rules.NpcDeletionQuests(world, id);
        // Dependencies are recomputed on every rebuild; if they no longer match the snapshot, the
        // snapshot is updated and the admin is warned to review again.
        if (reviewedDeletionIds == null || !ids.SetEquals(reviewedDeletionIds)) { reviewedDeletionIds=ids; status="Dependencies changed. Review the updated list."; }
        if (ids.Count == 0) { Label("No current quests depend on this NPC.",false,48); }
        else {
            Label("WARNING: " + ids.Count + " quest(s) will also be deleted, including quests in other NPCs that depend on them.",false,76);
            foreach (Quest q in world.quests.Where(q => ids.Contains(q.id)).OrderBy(q => q.name)) { Label(q.name + " — " + NpcName(q.giver), false, 44); }
        }
        Label("Affected active quests will be cancelled for all characters (including on their next login). Completed quest history, earned XP, skill points and inventory stay unchanged.",false,100);
        Label("To keep quests, cancel and change their giver, turn-in NPC or Talk targets first. A world.json.bak is written when saving.",false,80);
        // An ordinal copy of the exact set shown is captured by the confirm button, so
        // confirmation compares against what was displayed, not a later recomputation.
        HashSet<string> reviewed = new HashSet<string>(ids, StringComparer.Ordinal);
        Btn(ids.Count == 0 ? "CONFIRM DELETE NPC" : "CONFIRM DELETE NPC + " + ids.Count + " QUEST(S)", () => ConfirmNpcDeletion(id, reviewed));
    }

    void ConfirmNpcDeletion(string id, HashSet<string> reviewed) {
        if (!CanAdmin() || deleteNpcId != id || (tab == "NPC Editor" && talkId != id)) { return; }
        Npc npc = world.npcs.FirstOrDefault(n => n.id == id);
        if (npc == null) { return; }
        // Refuses if any quest started or stopped depending on the NPC since the list was drawn.
        if (!Rules.NpcDeletionQuests(world, id).SetEquals(reviewed)) { status = "Dependencies changed. Review before confirming."; MarkUiDirty(true); return; }
        WorldData next = Rules.WithoutNpc(world, id, reviewed);
        // The world is written to disk before the in-memory world is replaced, so if Save throws,
        // world and the pending deletion are left as they were.
        Disk.Save(worldFile, next);
        world = next; PublishWorld();
        deleteNpcId = ""; reviewedDeletionIds = null;
        // Returns how many of this character's active quests were cancelled because their quest
        // was removed.
        int cancelled = Rules.CancelRetiredProgress(world, player);
        RefreshNpc(id); InvalidateMarkers(); StopGreeting();
        npcDraft = new Npc(); questDraft = new Quest();
        status = "Deleted " + npc.name + " and " + reviewed.Count + " quest(s). Cancelled " + cancelled + " active quest(s) for this character.";
        Logger.LogInfo(status);
        // The world change is already committed, so a failed player save is only logged and does
        // not undo the deletion.
        if (cancelled > 0) { playerDirty = true; try { SavePlayer(); } catch (Exception e) { Logger.LogWarning("QuestForge deletion committed; player save will retry: " + e.Message); } }
        // The NPC Editor belongs to the deleted NPC, so it is closed; the Admin tab returns to the
        // NPC directory.
        if (tab == "NPC Editor") Close(); else { adminPage = "NPCs"; MarkUiDirty(true); }
    }
    void NpcFields() {
        Npc n=npcDraft;
        Label(n.id==""?"Create new NPC":"Edit NPC: "+n.name,true,34);
        Label("Draft: changes are kept between tabs. Save to apply.",false,32);
        if(npcSection=="General")
        {
        Field("Name", n.name, v=>n.name=v);
        Field("Dialogue", n.dialogue, v=>n.dialogue=v, true);
        ToggleField("Idle animation", n.animate, v=>n.animate=v);
        ToggleField("Face player during dialogue", n.facePlayer, v=>n.facePlayer=v);
        Label("Model: " + n.model + " | Greeting: " + (string.IsNullOrEmpty(n.greetingSound)?"None":CustomGreetingRules.Display(n.greetingSound)),false,34);
        // Deletion is offered only for NPCs already saved, which have a non-empty id.
        if(n.id!="") Btn("Delete NPC...",()=>RequestNpcDeletion(n.id));
        }
        else if(npcSection=="Model") { ModelFields(n); if(VikingRules.IsViking(n)) VikingEditor(n); }
        else if(npcSection=="Audio") GreetingFields(n);
        else if(npcSection=="Merchant") MerchantEditor(n);
        else if(npcSection=="Position") { Label("Position: "+n.position.ToString("F1"),false,34); Btn("Use my position and direction",()=>{var t=GameApi.Player.transform;n.position=t.position+t.forward*2f;n.yaw=t.eulerAngles.y+180f;}); Number("Rotation degrees",Mathf.RoundToInt(n.yaw)%360,v=>n.yaw=v,0,360); }
        SetFooterAction(n.id == "" ? "Create NPC" : "Save NPC", () => {
            if (!CanAdmin()) return;
            // The model must both resolve to a prefab and appear in the model catalog.
            GameObject p=GameApi.Prefab(n.model); if(string.IsNullOrWhiteSpace(n.name)||p==null||!GameApi.Catalog("model").Contains(n.model)) { status="Choose valid model and name."; return; }
            // A new NPC still at the origin is treated as having no position chosen.
            if(n.id==""&&n.position==Vector3.zero) { status="Set position first."; return; }
            string merchantError=MerchantRules.Validate(n); if(merchantError!=null){status=merchantError;return;}
            // Offers are compared by item display name, so any prefab shown as coins is rejected;
            // the thrown message ends up in the status text.
            if(n.merchantEnabled){try{foreach(MerchantOffer offer in n.merchantOffers){if(GameApi.ItemName(offer.prefab)==GameApi.ItemName("Coins"))throw new InvalidOperationException("Coins cannot be sold.");}}catch(Exception e){status="Invalid merchant stock: "+e.Message;return;}}
            bool creating=string.IsNullOrEmpty(n.id);
            // In the per-NPC editor the draft must still be the NPC that was opened, and creating
            // from there is refused.
            if(tab=="NPC Editor"){if(creating||n.id!=talkId){status="NPC identity mismatch. Reopen editor.";return;}}
            Npc previous=world.npcs.FirstOrDefault(x=>x.id==n.id);
            // The 1.5 m spacing is checked only when creating or moving, and the NPC's own entry
            // is excluded.
            if((creating||previous==null||previous.position!=n.position)&&world.npcs.Any(x=>x.id!=n.id&&Vector3.Distance(x.position,n.position)<1.5f)){status="Too close to another quest NPC. Choose a position at least 1.5 m away.";return;}
            Npc saved=Rules.SaveNpc(world,n,creating); SaveWorld();
            // RefreshNpc runs only when a property affecting the spawned NPC changed;
            // InvalidateMarkers is outside the if and runs on every save.
            if(previous==null||previous.model!=saved.model||previous.position!=saved.position||previous.yaw!=saved.yaw||previous.animate!=saved.animate||previous.facePlayer!=saved.facePlayer||VikingSettingsChanged(previous,saved)) RefreshNpc(saved.id); InvalidateMarkers();
            // After creating, drafts reset and the view returns to the directory; after an update,
            // editing continues on a fresh clone of the saved NPC.
            if(creating){npcDraft=new Npc(); questDraft=new Quest(); deleteNpcId=""; status="Created "+saved.name+". New NPC has no quests. Select Edit to change it."; adminPage="NPCs"; npcSection="General";}
            else {npcDraft=JsonCodec.Clone(saved); status="Updated "+saved.name+" (same NPC identity).";}
        });
    }

    void NpcQuestList(Npc n) {
        Btn("+ New quest for "+n.name,()=>{questDraft=new Quest{giver=n.id,turnIn=n.id};npcPage="Quest editor";ResetQuestSection();MarkUiDirty(true);});
        // Quests are sorted by name, and the page is clamped the same way as the NPC directory
        // with 8 per page.
        Quest[] quests=Rules.QuestsFor(world,n.id).OrderBy(q=>q.name).ToArray(); npcQuestPage=Mathf.Clamp(npcQuestPage,0,Math.Max(0,(quests.Length-1)/8));
        foreach(Quest q in quests.Skip(npcQuestPage*8).Take(8)) { Label(QuestIdentity.Caption(q) + (q.enabled ? "" : " [Disabled]"), false, 34); Btn("Edit: " + QuestIdentity.Caption(q), () => { questDraft = JsonCodec.Clone(q); npcPage = "Quest editor"; ResetQuestSection(); MarkUiDirty(true); }); }
        Pages(quests.Length,8,npcQuestPage,v=>npcQuestPage=v);
    }

    void QuestOverview() {
        Label("All quests — edit via NPC",true,34);
        Field("Find quest by name or ID", questFilter, v=>questFilter=v);
        Btn("Filter quests", () => { questDirectoryPage=0; MarkUiDirty(true); });
        // Matching is delegated to QuestIdentity against the filter; pages hold 12 quests, so the
        // maximum page index is (count-1)/12.
        Quest[] quests = world.quests.Where(q=>QuestIdentity.Matches(q,questFilter)).OrderBy(q=>q.name).ToArray(); questDirectoryPage=Mathf.Clamp(questDirectoryPage,0,Math.Max(0,(quests.Length-1)/12));
        foreach(Quest q in quests.Skip(questDirectoryPage*12).Take(12)) Btn(QuestIdentity.Caption(q)+" — "+NpcName(q.giver)+(q.enabled?"":" [Disabled]"),()=>{questDraft=JsonCodec.Clone(q);adminPage="Quest detail";ResetQuestSection();MarkUiDirty(true);});
        Pages(quests.Length,12,questDirectoryPage,v=>questDirectoryPage=v);
        // Reminds the admin that quests are edited from the NPC editor opened on the giver.
        Label("Look at the giver and press Shift + " + talkKey + " to manage its quests.",false,60);
    }
    }
}
