/*
 * Builds the plugin's in-game pages: the quest editor, the XP settings editor, the NPC
 * conversation page for quests, and the player journal. Each page method runs during a UI rebuild
 * and lays out rows through shared helpers such as Label, Btn, Pick and NavTabs, then registers
 * one footer button through SetFooterAction. Selections such as questSection, storyQuestId,
 * journalPage and enemyXpPage live in plugin fields so they survive rebuilds, and click handlers
 * change those fields and call MarkUiDirty to request a rebuild. Quest edits go to questDraft and
 * enemy XP edits to enemyXpEdits until a save handler writes them into world and calls SaveWorld,
 * while level settings write world fields directly and their save only persists them.
 */
using BepInEx;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace QuestForge
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Renders the editor for questDraft on every rebuild; individual is true when opened from
        /// one NPC's page, which pins the giver to talkId. Field handlers mutate the draft d in
        /// place, and nothing reaches world.quests until the footer save handler runs.
        /// </summary>
        private void QuestFields(bool individual)
        {
            Quest d=questDraft;
            RewardRules.NormalizeDraft(d);
            if(individual)
            {
                // A saved quest (non-empty id) owned by a different giver is refused here, before
                // any tabs or footer action are registered.
                if(d.id!="" && d.giver!=talkId)
                {
                    Label("Quest belongs to another NPC. Open its editor instead.",false,34);
                    return;
                }
                d.giver=talkId;
                // Turn-in defaults to the giver only while it is still empty, so a chosen turn-in
                // NPC is kept.
                if(d.turnIn=="")d.turnIn=talkId;
            }
            NavTabs(new[]{"General","Objectives","Rewards","Requirements"},questSection,v=>questSection=v);
            Label("Quest: "+QuestIdentity.Caption(d),true,34);
            // A number of 0 means the draft was never saved; QuestIdentity.AssignForSave gives it
            // one in the save handler.
            Label(d.number>0 ? "Permanent quest ID: "+QuestIdentity.Code(d) : "Quest ID assigned on first save.",false,32);
            Label("Draft: save applies all four tabs.",false,32);
            if(questSection=="General")
            {
                Field("Name",d.name,v=>d.name=v,false);
                Field("Description",d.description,v=>d.description=v,true);
                if(individual)Label("Quest giver: "+NpcName(d.giver),false,34);
                else Pick("Quest giver",d.giver,world.npcs.Select(n=>n.id),v=>{d.giver=v;if(d.turnIn=="")d.turnIn=v;});
                // When Destination returns an NPC id, turn-in is shown read-only instead of as a
                // picker, and the save handler calls TalkTurnInRules.Normalize before validating.
                string autoTurnIn=TalkTurnInRules.Destination(d);
                if(autoTurnIn!=null)Label("Turn-in NPC: "+NpcName(autoTurnIn)+" (automatic Talk destination)",false,48);
                else Pick("Turn-in NPC",d.turnIn,world.npcs.Select(n=>n.id),v=>d.turnIn=v);
                Number("Required level",d.minLevel,v=>d.minLevel=v,1,world.maxLevel);
                ToggleField("Enabled",d.enabled,v=>d.enabled=v);
                ToggleField("Repeatable",d.repeat,v=>d.repeat=v);
                // Duplicate and delete appear only for drafts whose id already exists in
                // world.quests.
                if(world.quests.Any(q=>q.id==d.id))
                {
                    // The copy gets an empty id and number 0, so the save handler treats it as a
                    // new quest and assigns a fresh id and number.
                    Btn("Duplicate quest",()=>{questDraft=JsonCodec.Clone(d);questDraft.id="";questDraft.number=0;questDraft.name+=" (copy)";ResetQuestSection();MarkUiDirty(true);});
                    // Deleting takes two clicks: the first only stores the id in deleteQuestId and
                    // relabels the button. The second refuses if any quest lists this one as a
                    // prerequisite or any progress entry for it is active; otherwise it removes
                    // the quest, saves, resets the draft to a blank quest and returns to the
                    // Quests page.
                    Btn(deleteQuestId==d.id ? "Confirm DELETE quest" : "Delete quest...",()=>{if(deleteQuestId!=d.id){deleteQuestId=d.id;return;}deleteQuestId="";if(world.quests.Any(x=>x.requires.Contains(d.id))|| AllProgress().Any(x=>x.quest==d.id&&x.active)){status="Quest is in use.";return;}world.quests.RemoveAll(q=>q.id==d.id);SaveWorld();questDraft=new Quest{giver=individual?talkId:"",turnIn=individual?talkId:""};if(individual)npcPage="Quests";else adminPage="Quests";MarkUiDirty(true);});
                }
            }
            else if(questSection=="Objectives")
            {
                Label("Objectives (all required)",true,34);
                if(d.objectives.Count>0)
                {
                    // The index is clamped because the objective list can shrink between rebuilds;
                    // with 3 objectives an index of 5 becomes 2.
                    objectiveIndex=Mathf.Clamp(objectiveIndex,0,d.objectives.Count-1);
                    Objective o=d.objectives[objectiveIndex];
                    Label("Objective "+(objectiveIndex+1)+" / "+d.objectives.Count+" — "+o.type+" "+Display(o.target),true,34);
                    Pages(d.objectives.Count,1,objectiveIndex,v=>objectiveIndex=v);
                    // Changing the type clears the target because each type picks from a different
                    // list; Talk forces amount 1, and the Amount field is hidden for it.
                    Pick("Type",o.type,new[]{"Kill","Talk","Collect","Deliver"},v=>{o.type=v;o.target="";if(v=="Talk") o.amount=1;});
                    // Talk targets are NPC ids, Kill targets come from the enemy catalog, and
                    // Collect and Deliver targets come from the item catalog.
                    Pick("Target",o.target,o.type=="Talk" ? world.npcs.Select(n=>n.id) : GameApi.Catalog(o.type=="Kill" ? "enemy":"item"),v=>o.target=v);
                    if(o.type=="Talk")Label("One Talk destination: turn in at that NPC. Multiple destinations: choose turn-in under General.",false,70);
                    if(o.type!="Talk")Number("Amount",o.amount,v=>o.amount=v,1,100000);
                    if(o.type=="Collect"||o.type=="Deliver")ToggleField("Remove items on completion",o.consume,v=>o.consume=v);
                    // After removal the index is clamped to the new last objective, or to 0 when
                    // the list is empty, in which case this block is skipped on the next rebuild.
                    Btn("Remove objective",()=>{d.objectives.Remove(o);objectiveIndex=Mathf.Clamp(objectiveIndex,0,Math.Max(0,d.objectives.Count-1));});
                }
                // The new objective becomes the selected one, so the editor opens it straight
                // away.
                Btn("Add objective",()=>{d.objectives.Add(new Objective());objectiveIndex=d.objectives.Count-1;MarkUiDirty(true);});
            }
            else if(questSection=="Rewards")
            {
                BuildRewardEditor(d);
            }
            else if(questSection=="Requirements")
            {
                Label("Prerequisites (all required)",true,34);
                // The loop walks a ToArray snapshot of the list that the remove buttons change,
                // and the local x gives each button its own id.
                foreach(string id in d.requires.ToArray()) { string x=id;Btn("Remove requirement: "+Display(x),()=>d.requires.Remove(x));}
                // The choices leave out the quest itself and any quest already required.
                Btn("Add prerequisite",()=>Choose("Choose required quest",world.quests.Where(q=>q.id!=d.id&&!d.requires.Contains(q.id)).Select(q=>q.id),v=>d.requires.Add(v)));
            }
            // Save steps run in order: admin check, id assignment for new quests, turn-in
            // normalization, then validation checks where the first error stops the save and is
            // shown as status.
            SetFooterAction("Save quest",()=>{
                if(!CanAdmin())return;
                if(d.id=="") d.id=Guid.NewGuid().ToString("N");
                TalkTurnInRules.Normalize(world,d);
                string e=Rules.Validate(world,d);
                // Each non-Talk objective target has to appear in the catalog for its type.
                if(e==null && d.objectives.Any(o=>o.type!="Talk"&&!GameApi.Catalog(o.type=="Kill" ? "enemy" : "item").Contains(o.target)))e="Invalid target prefab.";
                if(e==null && RewardRules.Items(d).Any(i=>!GameApi.Catalog("item").Contains(i.prefab)))e="Invalid reward item.";
                if(e==null && RewardRules.Gold(d)>0)
                {
                    // Gold rewards need the Coins item; if GameApi.Item throws, the save is
                    // refused.
                    try{GameApi.Item("Coins");}catch{e="Gold (Coins) prefab unavailable.";}
                }
                if(e==null && d.skillLevels>0 && !GameApi.Skills().Contains(d.skill)) e="Invalid reward skill.";
                if(e!=null){status=e;return;}
                // Identity is assigned only after every check has passed, so a rejected save never
                // uses up a quest number.
                QuestIdentity.AssignForSave(world,d);
                // Removing any entry with the same id before adding keeps one entry per id; the
                // stored entry is JsonCodec.Clone(d), not the draft object itself.
                world.quests.RemoveAll(q=>q.id==d.id); world.quests.Add(JsonCodec.Clone(d)); SaveWorld();
                status="Quest saved: "+QuestIdentity.Code(d);
                if(individual)npcPage="Quests"; else adminPage="Quests";MarkUiDirty(true);});
        }
        /// <summary>
        /// Level fields write straight into world as they are edited; the Save button only persists
        /// them.
        /// </summary>
        private void XpEditor()
        {
            NavTabs(new[]{"Levels","Enemy XP"},xpSection,v=>xpSection=v);
            if(xpSection=="Levels")
            {
                Number("Base XP",world.baseXp,v=>world.baseXp=v,1,1000000);
                // Growth is stored as a multiplier and edited as a percent: 1.15 shows as 15, and
                // entering 20 stores 1.2. The 0 to 100 range keeps the multiplier between 1.0 and
                // 2.0.
                Number("Growth %",Mathf.RoundToInt((world.growth-1)*100),v=>world.growth=1+v/100f,0,100);
                // The lower bound is the player's current level, and at least 1.
                Number("Max level",world.maxLevel,v=>world.maxLevel=v,Math.Max(1,player.level),1000);
                Number("Points / level",world.pointsPerLevel,v=>world.pointsPerLevel=v,0,100);
                Number("Default enemy XP",world.defaultXp,v=>world.defaultXp=v,0,1000000000);
                // Rules.Need reads world, so this preview already reflects edits that have not yet
                // been saved.
                Label("XP for next level: "+Rules.Need(world,player.level),false,34);
                SetFooterAction("Save XP settings",()=>{SaveWorld();status="Settings saved.";});
            }
            else BuildEnemyXpEditor();
        }
        /// <summary>
        /// Reads the quest from the progress snapshot rather than world.quests; RefreshCounts runs
        /// first so counts, indexed in step with the snapshot's objectives, are current.
        /// </summary>
        private void ShowProgress(Progress r)
        {
            Quest q=r.snapshot;RefreshCounts(r,null);
            Label(q.name,true,34);StoryText(q.description);SectionLine();
            for(int i=0;i<q.objectives.Count;i++){Objective o=q.objectives[i];Label(o.type+" "+Display(o.target)+": "+r.counts[i]+" / "+o.amount,false,34);ObjectiveMeter(r.counts[i],o.amount);}
            Label("Turn in: "+NpcName(q.turnIn)+" | "+(QuestReady(r)?"Ready":"In progress"),false,34);
        }
        private void ShowReward(Quest q){SectionLine();RenderRewards(q,false);}
        /// <summary>
        /// Estimates label height from wrapped line count: 40 characters per line on the Talk tab,
        /// 70 elsewhere, with each newline-separated line taking at least one row. A 100-character
        /// description on Talk needs 3 rows, so the height is 3*25+12 = 87, and never less than 42.
        /// </summary>
        private void StoryText(string value)
        {
            string text=value ?? "";int chars=tab=="Talk"?40:70;
            int lines=text.Split('\n').Sum(line=>Math.Max(1,(line.Length+chars-1)/chars));
            Label(text,false,Math.Max(42,lines*25+12));
        }
        private void StoryRewards(Quest q,bool canChoose)
        {
            SectionLine();
            Label("Rewards",true,34);
            RenderRewards(q,canChoose);
        }
        /// <summary>
        /// Conversation page for the NPC in talkId. It gathers this NPC's active and available
        /// quests, then shows either a quest list or the details of the one named by storyQuestId.
        /// </summary>
        private void Talk()
        {
            Npc n=NearbyById(talkId);
            if(n==null){Label("NPC out of range.",false,34);return;}
            // Switching between merchant tabs resets the shop page, status and any pending reward
            // choice.
            if(n.merchantEnabled)
            {
                NavTabs(new[]{"Quests","Shop"},merchantTalkShop?"Shop":"Quests",v=>{merchantTalkShop=v=="Shop";merchantShopPage=0;status="";ResetRewardChoice();});
                if(merchantTalkShop){BuildMerchantShop(n);return;}
            }
            // An active quest concerns this NPC if the NPC is its turn-in, its giver, or the
            // target of one of its Talk objectives.
            Progress[] active=player.progress.Where(p=>p.active&&p.snapshot!=null&&(p.snapshot.turnIn==n.id||p.snapshot.giver==n.id||p.snapshot.objectives.Any(o=>o.type=="Talk"&&o.target==n.id))).ToArray();
            Quest[] available=Rules.QuestsFor(world,n.id).Where(candidate=>Rules.Available(world,player,candidate)).ToArray();
            // A single quest opens by itself unless the player asked for the list with All quests,
            // which sets storyShowList.
            if(!storyShowList && storyQuestId=="" && active.Length+available.Length==1)storyQuestId=active.Length==1?active[0].quest:available[0].id;
            Progress current=active.FirstOrDefault(r=>r.quest==storyQuestId);
            Quest selected=available.FirstOrDefault(candidate=>candidate.id==storyQuestId);
            // A storyQuestId that matches neither list, such as one just completed, falls back to
            // the list view and is cleared.
            if(current==null && selected==null)
            {
                storyQuestId="";
                ResetRewardChoice();
                StoryText(n.dialogue);SectionLine();
                if(active.Length+available.Length==0)
                {
                    Label("No quests available.",true,34);
                    SetFooterAction("Farewell",Close);
                    return;
                }
                Label("Choose a quest",true,34);
                // Each entry holds the quest id, its name, and its progress, or null for quests
                // not yet accepted.
                var entries=active.Select(r=>(r.quest,r.snapshot.name,r)).Concat(available.Select(candidate=>(candidate.id,candidate.name,(Progress)null))).ToArray();
                // Six entries per page; with 13 entries the last page index is 12/6 = 2.
                storyPage=Mathf.Clamp(storyPage,0,Math.Max(0,(entries.Length-1)/6));
                foreach(var item in entries.Skip(storyPage*6).Take(6))
                {
                    string id=item.Item1;
                    // Available quests get "!"; active ones show Ready only when complete and this
                    // NPC is the turn-in.
                    string prefix=item.Item3==null?"!  ":(item.Item3.snapshot.turnIn==n.id&&QuestReady(item.Item3)?"?  Ready: ":"In progress: ");
                    Btn(prefix+item.Item2,()=>{ResetRewardChoice();storyQuestId=id;status="";MarkUiDirty(true);});
                }
                if(entries.Length>6)Pages(entries.Length,6,storyPage,v=>storyPage=v);
                SetFooterAction("Farewell",Close);
                return;
            }
            // Decline is offered only for quests not yet accepted. All quests clears the selection
            // and sets storyShowList so auto-selection does not reopen the quest.
            NavTabs(current==null ? new[]{"All quests","Decline"} : new[]{"All quests"},"",v=>{
                if(v=="Decline"){Close();return;}
                ResetRewardChoice();
                storyQuestId="";storyShowList=true;storyPage=0;status="";
            });
            Quest q=current!=null ? current.snapshot : selected;
            // NPC dialogue is repeated above the details only when the single quest opened
            // automatically and no status message is showing.
            if(!storyShowList && active.Length+available.Length==1 && !string.IsNullOrWhiteSpace(n.dialogue) && string.IsNullOrEmpty(status))StoryText(n.dialogue);
            Label(q.name,true,44);StoryText(q.description);SectionLine();
            Label("Objectives",true,34);
            if(current!=null)
            {
                RefreshCounts(current,null);
                for(int i=0;i<q.objectives.Count;i++){Objective o=q.objectives[i];Label(o.type+" "+Display(o.target)+"    "+current.counts[i]+" / "+o.amount,false,36);ObjectiveMeter(current.counts[i],o.amount);}
            }
            else
            {
                foreach(Objective o in q.objectives)Label(o.type+" "+Display(o.target)+(o.type=="Talk"?"":"  x "+o.amount),false,42);
            }
            bool ready=current!=null && QuestReady(current);
            // Completion is offered only at the turn-in NPC, and reward picking is enabled only
            // then.
            bool turnIn=ready && q.turnIn==n.id;
            StoryRewards(q,turnIn);
            if(current!=null)
            {
                Label("Turn in: "+NpcName(q.turnIn),false,36);
                if(turnIn)
                {
                    // A choice counts as missing when the quest needs one and the stored index
                    // belongs to another quest or falls outside the item reward list.
                    bool missingChoice=RewardRules.NeedsChoice(q) && (rewardChoiceQuest!=q.id || rewardChoice<0 || rewardChoice>=RewardRules.Items(q).Count);
                    SetFooterAction(missingChoice?"Select a reward":"Complete quest",()=>{
                        if(missingChoice){status="Choose one item reward first.";return;}
                        // A choice stored for a different quest is passed as -1; on a successful
                        // claim the page goes back to the list.
                        if(Claim(current, rewardChoiceQuest==q.id ? rewardChoice : -1))
                        {
                            ResetRewardChoice();
                            storyQuestId="";storyShowList=true;storyPage=0;MarkUiDirty(true);
                        }
                    });
                }
                else
                {
                    Label(ready?"Ready to turn in":"In progress",true,34);
                    SetFooterAction("Check progress",()=>{status="Progress refreshed.";MarkUiDirty(false);});
                }
            }
            else
            {
                SetFooterAction("Accept quest",()=>{
                    // Conditions are checked again at click time, since the page may be stale: the
                    // Talk tab must be open on the giver, the giver must be nearby, and
                    // ReadyToPlay must pass.
                    if(tab!="Talk"||talkId!=q.giver||NearbyById(q.giver)==null||!ReadyToPlay()){status="Speak to the quest giver.";return;}
                    if(!Rules.Available(world,player,q)){status="Quest no longer available.";return;}
                    // The player is saved right after Accept, and quest markers are invalidated so
                    // map indicators rebuild.
                    Rules.Accept(player,q);SavePlayer();SeedQuestNotice(q.id);status="Quest accepted: "+q.name;Logger.LogInfo(status);InvalidateMarkers();MarkUiDirty(true);PlayQuestSound(false);
                });
            }
        }
        /// <summary>
        /// Fills a bar by current/total, clamped to 0..1, with the divisor at least 1 so a zero
        /// total cannot divide by zero; 3 of 4 fills 0.75 of the row.
        /// </summary>
        private void ObjectiveMeter(int current,int total)
        {
            var row=Row("Objective progress",7);
            ImageAt(row,buttonColor);
            var fill=Node("Progress fill",row);
            Bounds(fill,Vector2.zero,new Vector2(Mathf.Clamp01(current/(float)Math.Max(1,total)),1),Vector2.zero,Vector2.zero);
            ImageAt(fill,new Color(.51f,.57f,.30f,1));
        }
        private void Journal()
        {
            // Switching sections resets the page and clears the open quest.
            NavTabs(new[]{"Active","Completed","Available","Skill points"},journalSection,v=>{journalSection=v;journalPage=0;journalQuestId="";});
            if(journalSection=="Active")
            {
                Progress[] active=player.progress.Where(p=>p.active&&p.snapshot!=null).ToArray();
                Progress selected=active.FirstOrDefault(r=>r.quest==journalQuestId);
                if(selected!=null)
                {
                    NavTabs(new[]{"Back to active quests"},"",v=>journalQuestId="");
                    ShowProgress(selected);ShowReward(selected.snapshot);
                    SetFooterAction("Abandon quest",()=>{
                        // Abandoning takes two clicks; the status text itself marks the pending
                        // confirmation, so any other status message resets it.
                        if(status != "Confirm abandonment: " + selected.snapshot.name){
                            status = "Confirm abandonment: " + selected.snapshot.name;
                            return;
                        }
                        // Only the active flag is cleared; the progress entry and its completion
                        // count stay.
                        selected.active=false; SavePlayer(); journalQuestId=""; status="Quest abandoned.";
                    });
                    return;
                }
                Label("Active quests  /  "+active.Length,true,34);
                if(active.Length==0)Label("Your journal is empty. Speak to a quest giver.",false,56);
                // Eight quests per page, clamped because the active list can shrink between
                // rebuilds.
                journalPage=Mathf.Clamp(journalPage,0,Math.Max(0,(active.Length-1)/8));
                foreach(Progress r in active.Skip(journalPage*8).Take(8))
                {
                    string id=r.quest;
                    Btn((QuestReady(r)?"?  Ready: ":"In progress: ")+r.snapshot.name,()=>{journalQuestId=id;status="";MarkUiDirty(true);});
                }
                if(active.Length>8)Pages(active.Length,8,journalPage,v=>journalPage=v);
            }
            else if(journalSection=="Completed")
            {
                // Any quest with at least one completion is listed, even when a repeat is
                // currently active; the quest id is shown when no snapshot exists.
                Progress[] completed=player.progress.Where(p=>p.completions>0).ToArray();
                Label("Completed quests  /  "+completed.Length,true,34);
                journalPage=Mathf.Clamp(journalPage,0,Math.Max(0,(completed.Length-1)/12));
                foreach(Progress r in completed.Skip(journalPage*12).Take(12))
                {
                    Label((r.snapshot?.name ?? r.quest)+"  x "+r.completions,false,34);
                }
                if(completed.Length>12)Pages(completed.Length,12,journalPage,v=>journalPage=v);
            }
            else if(journalSection=="Available")
            {
                Quest[] available=world.quests.Where(q=>Rules.Available(world,player,q)).ToArray();
                Label("Available quests  /  "+available.Length,true,34);
                journalPage=Mathf.Clamp(journalPage,0,Math.Max(0,(available.Length-1)/10));
                foreach(Quest q in available.Skip(journalPage*10).Take(10))
                {
                        Label(q.name,true,34);
                    Label("Quest giver: "+NpcName(q.giver),false,34);
                    SectionLine();
                }
                if(available.Length>10)Pages(available.Length,10,journalPage,v=>journalPage=v);
            }
            else
            {
                Label("Skill points available: "+player.points,true,34);
                // The handler checks points again and CanSkill before spending, and the point is
                // saved before the skill is raised.
                if(player.points>0)foreach(string skill in GameApi.Skills())
                {
                    string s=skill;
                    Btn("Spend 1 point: "+skill,()=>{if(player.points>0&&GameApi.CanSkill(s)){player.points--;SavePlayer();GameApi.Raise(s,1);status="Skill point spent.";}else status="Skill API unavailable.";});
                }
            }
        }
        /// <summary>
        /// Builds the choice list for an equipment slot once and caches it in vikingEquipmentCache;
        /// later calls return the cached array. Names come from the item catalog plus the ObjectDB
        /// m_items objects, are filtered for the slot, sorted, and follow a leading "None" entry.
        /// </summary>
        private string[] VikingOptions(string slot)
        {
            string[] cached;if(vikingEquipmentCache.TryGetValue(slot,out cached))return cached;
            HashSet<string> names=new HashSet<string>(GameApi.Catalog("item"));
            object db=GameApi.Get(GameApi.Singleton("ObjectDB"),"m_items");
            // m_items is read through reflection, and entries that are not live GameObjects are
            // skipped.
            if(db is IEnumerable all)foreach(object o in all)if(o is GameObject g && g!=null)names.Add(g.name);
            return vikingEquipmentCache[slot]=new[]{"None"}.Concat(names.Where(name=>{
                try
                {
                    GameObject p=GameApi.EquipmentPrefab(name);if(p==null)return false;
                    // The item type is read through ItemDrop, m_itemData, m_shared and m_itemType;
                    // a missing link yields "", which matches no type case.
                    string itemType=GameApi.Get(GameApi.Get(GameApi.Get(p.GetComponent(GameApi.T("ItemDrop")),"m_itemData"),"m_shared"),"m_itemType")?.ToString()??"";
                    switch(slot)
                    {
                        // Hair and Beard are matched by name prefix, not by item type.
                        case "Hair":return name.StartsWith("Hair",StringComparison.OrdinalIgnoreCase);
                        case "Beard":return name.StartsWith("Beard",StringComparison.OrdinalIgnoreCase);
                        case "Helmet":return itemType=="Helmet";
                        case "Chest":return itemType=="Chest";
                        case "Legs":return itemType=="Legs";
                        case "Cape":return itemType=="Shoulder";
                        case "Weapon":return new[]{"OneHandedWeapon","TwoHandedWeapon","TwoHandedWeaponLeft","Bow","Tool","Torch"}.Contains(itemType);
                        case "Shield":return itemType=="Shield";
                        default:return false;
                    }
                }catch{return false;}
            }).OrderBy(x=>x)).ToArray();
        }
        /// <summary>
        /// "None" in the picker maps to an empty string in the saved value, and the reverse on
        /// display.
        /// </summary>
        private void VikingPick(string slot,string value,Action<string> save){Pick(slot,string.IsNullOrEmpty(value)?"None":value,VikingOptions(slot),v=>save(v=="None"?"":v));}
        private void BuildEnemyXpEditor()
        {
            Label("XP per kill, times the enemy's level",true,34);
            Pick("Category",enemyXpCategory,BrowseRules.Categories,v=>{enemyXpCategory=v;enemyXpPage=0;});
            // The typed search applies only when Filter is clicked, so rebuilds keep the listed page.
            Field("Search enemies",enemyXpQuery,v=>enemyXpQuery=v);
            Btn("Filter enemies",()=>{enemyXpFilter=enemyXpQuery;enemyXpPage=0;MarkUiDirty(true);});
            ToggleField("Custom XP only",enemyXpCustomOnly,v=>{enemyXpCustomOnly=v;enemyXpPage=0;});
            // The list uses the applied filter text enemyXpFilter, not the typed enemyXpQuery.
            string[] names=EnemyXpRules.Filter(GameApi.EnemyXpCatalog(),world.rules,enemyXpCategory,enemyXpFilter,enemyXpCustomOnly);
            enemyXpPage=Mathf.Clamp(enemyXpPage,0,Math.Max(0,(names.Length-1)/6));
            if(names.Length==0)Label("No enemies match.",false,34);
            foreach(string name in names.Skip(enemyXpPage*6).Take(6))
            {
                string n=name;XpRule rule=world.rules.FirstOrDefault(r=>r.prefab==n);
                // An unsaved edit holds the typed text, and a null edit removes the rule on save.
                bool edited=enemyXpEdits.TryGetValue(n,out string text);
                SectionLine();
                // The field shows pending text if any, otherwise the saved rule's XP, otherwise
                // null.
                Field(n+" XP",edited?text:rule?.xp.ToString(),v=>enemyXpEdits[n]=v);
                // Remove is offered when the effective value is non-null: pending non-null text,
                // or no edit with an existing rule.
                if(edited?text!=null:rule!=null)Btn("Remove custom XP: "+n,()=>enemyXpEdits[n]=null);
                else Label("Default XP: "+world.defaultXp,false,34);
            }
            if(names.Length>6)Pages(names.Length,6,enemyXpPage,v=>enemyXpPage=v);
            SetFooterAction("Save enemy XP",()=>{
                // Apply throws before anything changes, so an invalid value saves nothing.
                try{world.rules=EnemyXpRules.Apply(world.rules,enemyXpEdits);}catch(ArgumentException e){status=e.Message;return;}
                enemyXpEdits.Clear();SaveWorld();status="Enemy XP saved.";});
        }
        /// <summary>
        /// Clears pending edits and resets category, search, page and toggle to their starting
        /// values.
        /// </summary>
        private void ResetEnemyXpEditor(){enemyXpEdits.Clear();enemyXpCategory="All";enemyXpQuery="";enemyXpFilter="";enemyXpPage=0;enemyXpCustomOnly=false;}
    }
}
