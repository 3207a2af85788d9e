/*
 * Several client-side features share this class. Greetings play a native sound prefab or a shipped
 * clip through one temporary AudioSource object, which is held in greetingObject until
 * greetingUntil passes and StopGreeting destroys it. Item icons are drawn from a per-prefab sprite
 * cache, with a "?" placeholder and a single logged warning on failure. A level-up overlay is
 * built lazily under canvasRoot and redrawn at most 24 times a second. Escape is consumed through
 * a Harmony prefix on Menu.Update together with Jotunn's BlockInput, and the merchant shop
 * re-checks the live NPC and offer before each purchase.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;

namespace QuestForge {
public partial class Plugin:BaseUnityPlugin{
    /// <summary>
    /// Returns true only when playback started. Empty names and calls inside the 0.45-second
    /// throttle window return false without touching the current greeting.
    /// </summary>
    bool PlayGreeting(string name,Vector3 position,bool preview){
        // The window is set before any lookup, so a failed attempt also blocks the next 0.45 s.
        // For example, a call at 10.0 sets nextGreeting to 10.45, and a call at 10.3 returns early
        // without moving it.
        if(string.IsNullOrEmpty(name)||Time.unscaledTime<nextGreeting)return false;nextGreeting=Time.unscaledTime+.45f;
        try{
            // Exceptions thrown by the custom path land in this method's catch, which stops any
            // greeting and logs a warning.
            if(CustomGreetingRules.IsCustom(name))return PlayCustomGreeting(name,position,preview);
            // Resolve a real Valheim sound prefab (e.g. sfx_goblin_idle). Never a
            // coordinate, random prefab, animation, asset string, or executable path.
            GameObject sourcePrefab=GameApi.Prefab(name);if(sourcePrefab==null)throw new InvalidOperationException("Sound prefab not found: "+name);
            // The prefab lookup runs before the prefix check, so an unknown name reports "not
            // found" even if it lacks the sfx_ prefix.
            if(!name.StartsWith("sfx_",StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Only sound prefabs are allowed.");
            // Inactive children are searched as well. The first non-null source becomes the
            // template whose output settings are copied below.
            AudioSource[]sources=sourcePrefab.GetComponentsInChildren<AudioSource>(true);AudioSource sourceTemplate=sources.FirstOrDefault(x=>x!=null);if(sourceTemplate==null)throw new InvalidOperationException("No AudioSource in "+name);
            // Native SFX objects carry a ZSFX component with m_audioClips. Prefer it over
            // AudioSource.clip (which can be null).
            List<AudioClip>clips=new List<AudioClip>();Type zsfxType=GameApi.T("ZSFX");if(zsfxType!=null)foreach(MonoBehaviour behaviour in sourcePrefab.GetComponentsInChildren<MonoBehaviour>(true))if(behaviour!=null&&zsfxType.IsInstanceOfType(behaviour)){IEnumerable values=GameApi.Get(behaviour,"m_audioClips")as IEnumerable;if(values!=null)foreach(object value in values)if(value is AudioClip c&&c!=null)clips.Add(c);}
            // Clips are read from every AudioSource only when no ZSFX component yielded any clip.
            if(clips.Count==0)foreach(AudioSource candidate in sources)if(candidate!=null){AudioClip c=GameApi.Get(candidate,"clip")as AudioClip;if(c!=null)clips.Add(c);}
            if(clips.Count==0)throw new InvalidOperationException("No accessible audio clip in "+name);
            // One clip is picked at random. The previous greeting is stopped before the new object
            // is created, so at most one greeting object exists at a time.
            AudioClip clip=clips[random.Next(clips.Count)];StopGreeting();
            // greetingObject is the only reference kept to this object. TickGreeting destroys it
            // once greetingUntil passes.
            GameObject audio=greetingObject=new GameObject("QuestForge greeting audio");greetingIsPreview=preview;audio.transform.position=position;AudioSource source=audio.AddComponent<AudioSource>();
            // Copy the native source's output/routing settings; unsupported settings
            // are ignored by the guarded reflection helpers.
            foreach(string key in new[]{"outputAudioMixerGroup","volume","pitch","minDistance","maxDistance","rolloffMode"}){object value=GameApi.Get(sourceTemplate,key);if(value!=null)GameApi.Try(source,"set_"+key,value);}GameApi.Try(source,"set_playOnAwake",false);GameApi.Try(source,"set_loop",false);GameApi.Try(source,"set_spatialBlend",preview?0f:1f);
            // Playback tries parameterless Play, then Play with a zero delay, then PlayOneShot at
            // volume 1. If none exists, the throw reaches the catch, which stops the greeting.
            GameApi.Call(source,"set_clip",clip);if(GameApi.Method(source.GetType(),"Play")!=null)GameApi.Call(source,"Play");else if(GameApi.Method(source.GetType(),"Play",0ul)!=null)GameApi.Call(source,"Play",0ul);else if(GameApi.Method(source.GetType(),"PlayOneShot",clip,1f)!=null)GameApi.Call(source,"PlayOneShot",clip,1f);else throw new MissingMethodException("AudioSource playback");
            // Playing time is the clip length divided by the absolute pitch (at least 0.1), plus
            // 0.5 s, clamped to 1–120 s. A 3 s clip at pitch 1.5 gives 2.5 s. An unreadable length
            // is treated as 8 s.
            float length=GameApi.Get(clip,"length") is float seconds?seconds:8f,pitch=GameApi.Get(source,"pitch") is float p?Math.Max(.1f,Math.Abs(p)):1f;greetingUntil=Time.unscaledTime+Math.Min(120,Math.Max(1,length/pitch+.5f));
            return true;
        }catch(Exception e){StopGreeting();Logger.LogWarning("QuestForge greeting unavailable: "+name+": "+e.Message);return false;}
    }
    // Reuse ItemDrop's already-bound sprite. Never instantiate, animate, equip, or
    // attach a GameObject for a catalog icon.
    Sprite ItemIcon(string prefab){if(string.IsNullOrWhiteSpace(prefab))return null;Sprite cached;if(itemIcons.TryGetValue(prefab,out cached))return cached;Sprite result=null;try{object item=GameApi.Item(prefab),shared=GameApi.Get(item,"m_shared");if(GameApi.Get(shared,"m_icons") is Sprite[]icons)result=icons.FirstOrDefault(x=>x!=null);if(result==null)result=GameApi.Try(item,"GetIcon")as Sprite;}catch(Exception e){Logger.LogDebug("QuestForge item icon unavailable: "+prefab+": "+e.Message);}itemIcons[prefab]=result;return result;}
    /// <summary>
    /// ItemIcon caches null results too, so a prefab whose sprite lookup failed once keeps showing
    /// the placeholder. If building the row fails entirely, the whole target rect is hidden.
    /// </summary>
    void DrawItemIcon(RectTransform r,string prefab){if(string.IsNullOrWhiteSpace(prefab))return;try{RectTransform icon=Node("Item image",r);Stretch(icon,0);Image image=ImageAt(icon,buttonColor);Sprite sprite=ItemIcon(prefab);
        // Guard the cached lookup and every property write. A missing native object
        // or incompatible stale reference must become a plain placeholder, not abort.
        if(sprite!=null)try{GameApi.Call(image,"set_sprite",sprite);GameApi.Try(image,"set_preserveAspect",true);image.color=new Color(1,1,1,1);return;}catch(Exception e){LogItemIconFailure(e);}RectTransform fallback=Node("Missing item icon",r);Stretch(fallback,0);TextAt(fallback,"?",20,gold,TextAnchor.MiddleCenter);}catch(Exception e){LogItemIconFailure(e);try{r.gameObject.SetActive(false);}catch{}}}
    /// <summary>
    /// Only the first icon failure per plugin instance is logged, because the flag is never cleared
    /// here.
    /// </summary>
    void LogItemIconFailure(Exception e){if(!itemIconFailureLogged){itemIconFailureLogged=true;Logger.LogWarning("QuestForge optional item icon unavailable: "+e.GetBaseException().Message);}}
    /// <summary>
    /// The icon takes a fixed 40 px on the left and the text starts at 48 px, leaving an 8 px gap.
    /// Text uses parchmentInk on the Talk tab and pale elsewhere.
    /// </summary>
    RectTransform IconTextRow(string name,string prefab,string text,float height=48){RectTransform row=Row(name,height),icon=Node("Icon",row),label=Node("Text",row);Bounds(icon,new Vector2(0,0),new Vector2(0,1),new Vector2(0,0),new Vector2(40,0));DrawItemIcon(icon,prefab);Bounds(label,new Vector2(0,0),new Vector2(1,1),new Vector2(48,0),Vector2.zero);TextAt(label,text,20,tab=="Talk"?parchmentInk:pale,TextAnchor.MiddleLeft);return row;}
    /// <summary>
    /// Uses the same 40 px icon and 48 px offset layout as IconTextRow, with a button in place of
    /// the text.
    /// </summary>
    RectTransform IconButtonRow(string name,string prefab,string label,Action action,bool refresh=true,bool selected=false,float height=40){RectTransform row=Row(name,height),icon=Node("Icon",row),button=Node("Button",row);Bounds(icon,new Vector2(0,0),new Vector2(0,1),new Vector2(0,0),new Vector2(40,0));DrawItemIcon(icon,prefab);Bounds(button,new Vector2(0,0),new Vector2(1,1),new Vector2(48,0),Vector2.zero);MakeButton(button,label,action,refresh,selected);return row;}


    // Client-only Valheim-style level celebration. It is animated 2-D UI parented
    // to the screen canvas: no world text/sprite, prefab templates, or backend call.
    void BindLevelEffect(){showLevelEffect=Config.Bind("Interface","ShowLevelUpEffect",true,"Show a golden animated level-up celebration.");}
    /// <summary>
    /// Ignored when the option is off, no player is present, input is blocked, or the level did not
    /// increase.
    /// </summary>
    void TriggerLevelEffect(int from,int to){
        if(showLevelEffect==null||!showLevelEffect.Value||player==null||blocked||to<=from)return;
        // While an effect is still running, the lower starting level is kept and the timer
        // restarts. For example, 4→5 followed by 5→6 shows "Level 6 ( +2 levels )". Setting
        // nextLevelEffectFrame to 0 forces an immediate redraw.
        float now=Time.unscaledTime;effectFrom=WantLevelEffect()?Math.Min(effectFrom,from):from;effectTo=to;levelEffectStart=now;nextLevelEffectFrame=0;
    }
    /// <summary>
    /// Once levelEffectFailed is set, the effect stays off for the rest of the session, because
    /// nothing here clears it.
    /// </summary>
    bool WantLevelEffect(){return!levelEffectFailed&&showLevelEffect!=null&&showLevelEffect.Value&&player!=null&&!blocked&&Time.unscaledTime-levelEffectStart<LevelEffectDuration;}
    /// <summary>
    /// A start time of -100 makes the elapsed time at least 100 s, which ends WantLevelEffect's
    /// window whenever LevelEffectDuration is shorter than that.
    /// </summary>
    void ResetLevelEffect(){levelEffectStart=-100;nextLevelEffectFrame=0;if(levelEffectRoot!=null)levelEffectRoot.gameObject.SetActive(false);}
    /// <summary>
    /// Only references are dropped here, not objects. Because the root is then null, the next
    /// visible RenderLevelEffect call rebuilds the UI.
    /// </summary>
    void ForgetLevelEffectUi(){levelEffectRoot=null;levelTitle=levelSubtitle=null;levelRays=null;levelTitleRect=levelSubtitleRect=null;nextLevelEffectFrame=0;}
    /// <summary>
    /// Requires canvasRoot to exist. Sixteen rays and two text boxes are anchored at (0.5, 0.56),
    /// and the rays start fully transparent.
    /// </summary>
    void CreateLevelEffectUi(){
        levelEffectRoot=Node("QuestForge Level Up",canvasRoot.transform);
        Stretch(levelEffectRoot,0);
        levelRays=new Image[16];
        for(int i=0;i<levelRays.Length;i++){
            RectTransform ray=Node("Golden ray",levelEffectRoot);
            Bounds(ray,new Vector2(.5f,.56f),new Vector2(.5f,.56f),new Vector2(-4,-24),new Vector2(4,24));
            // Each ray is rotated i·22.5° − 90°, so ray 0 sits at −90° and ray 4 at 0°.
            GameApi.Try(ray,"set_localRotation",Quaternion.Euler(0,0,i*360f/levelRays.Length-90));
            levelRays[i]=ImageAt(ray,new Color(1,.76f,.25f,0));
        }
        levelTitleRect=Node("Level up title",levelEffectRoot);
        // The title box is 660 px wide and spans 0 to 76 px above the anchor. The subtitle box
        // below spans −55 to 4 px, overlapping the title by 4 px.
        Bounds(levelTitleRect,new Vector2(.5f,.56f),new Vector2(.5f,.56f),new Vector2(-330,0),new Vector2(330,76));
        levelTitle=TextAt(levelTitleRect,"LEVEL UP!",54,new Color(1,.86f,.42f,1),TextAnchor.MiddleCenter);
        levelSubtitleRect=Node("New level",levelEffectRoot);
        Bounds(levelSubtitleRect,new Vector2(.5f,.56f),new Vector2(.5f,.56f),new Vector2(-330,-55),new Vector2(330,4));
        levelSubtitle=TextAt(levelSubtitleRect,"",30,new Color(1,.93f,.68f,1),TextAnchor.MiddleCenter);
    }
    /// <summary>
    /// Hiding does nothing when the root is already inactive or was never created. Showing creates
    /// the UI on demand.
    /// </summary>
    void RenderLevelEffect(bool show){
        try{
            if(!show){if(levelEffectRoot!=null&&levelEffectRoot.gameObject.activeSelf)levelEffectRoot.gameObject.SetActive(false);return;}
            if(levelEffectRoot==null)CreateLevelEffectUi();
            // Keep it visible above every QuestForge panel, including the target mini-window.
            if(!levelEffectRoot.gameObject.activeSelf){levelEffectRoot.gameObject.SetActive(true);GameApi.Try(levelEffectRoot,"SetAsLastSibling");}
            // This is a short cosmetic ease-out, not a simulation: cap redraws so the
            // visual can never affect gameplay.
            float now=Time.unscaledTime;if(now<nextLevelEffectFrame)return;nextLevelEffectFrame=now+(1/24f);
            // intro fades in over 0.18 s and out over the last 0.8 s of LevelEffectDuration. burst
            // rises from 0 to 1 over 1.1 s. At age 0.09, intro is 0.5 if the duration exceeds 0.89
            // s.
            float age=Math.Max(0,now-levelEffectStart),intro=Mathf.Clamp01(age/.18f)*Mathf.Clamp01((LevelEffectDuration-age)/.8f),burst=Mathf.Clamp01(age/1.1f);
            // The ray ring grows from a radius of 85 to 200 as burst goes from 0 to 1.
            float maxRadius=85+115*burst;
            for(int i=0;i<levelRays.Length;i++){
                // x is stretched by 1.35, so the rays form an ellipse. At full burst, ray 0 sits
                // at x=270, y=0. Even rays grow from 40 to 60 px long and odd rays from 24 to 36
                // px.
                double a=i*Math.PI*2/levelRays.Length;float x=(float)Math.Cos(a)*maxRadius*1.35f,y=(float)Math.Sin(a)*maxRadius,len=(i%2==0?40:24)*(1+.5f*burst);RectTransform rt=(RectTransform)levelRays[i].transform;
                Bounds(rt,new Vector2(.5f,.56f),new Vector2(.5f,.56f),new Vector2(x-3,y-len*.5f),new Vector2(x+3,y+len*.5f));
                // Even rays use green 0.65 and odd rays 0.85. Alpha falls to 15% of intro at full
                // burst.
                levelRays[i].color=new Color(1,.65f+.2f*(i%2),.23f,intro*(1-burst*.85f));
            }
            levelTitle.color=new Color(1,.86f,.42f,intro);levelSubtitle.color=new Color(1,.93f,.68f,intro);
            // When a single step is shown the suffix is omitted. 3→7 renders "Level 7  ( +4 levels
            // )".
            string subtitle="Level "+effectTo+(effectTo-effectFrom>1?"  ( +"+(effectTo-effectFrom)+" levels )":"");
            if(levelSubtitle.text!=subtitle)levelSubtitle.text=subtitle;
        }catch(Exception e){
            // Client-side motion is never allowed to affect the persistent quest loop.
            // Disable it after the first failure instead of repeatedly reporting a warning.
            levelEffectFailed=true;try{ResetLevelEffect();}catch{}
            Logger.LogWarning("QuestForge level-up visual disabled: "+e.Message);
        }
    }

    /// <summary>
    /// True only when an instance exists, input is not blocked, Jotunn input is held, and a tab is
    /// open.
    /// </summary>
    static bool MenuOwnsInput{get{return Instance!=null&&!Instance.blocked&&Instance.menuInputHeld&&Instance.tab!="";}}
    // Install Jotunn's supported menu blocker once, then hook Valheim's own Menu.Update
    // prefix. Returning false consumes Escape entirely, so the pause menu behind us
    // does not close too. There is no transpiler, raw input handler, gameplay state
    // mutation, or network handler in this mechanism.
    void InstallMenuInputHooks(){
        // TypeByName yields null when Jotunn is not loaded. The null-conditional keeps
        // jotunnBlockInput null, so the next check throws.
        jotunnGui=AccessTools.TypeByName("Jotunn.Managers.GUIManager");
        jotunnBlockInput=jotunnGui?.GetMethod("BlockInput",BindingFlags.Public|BindingFlags.Static,null,new Type[]{typeof(bool)},null);
        if(jotunnBlockInput==null)throw new MissingMethodException("Jotunn GUIManager.BlockInput(bool); install/update official Jotunn.");
        // NPC use hooking is installed only after the Jotunn method has been found.
        InstallNpcUseHook();
        Type menuType=GameApi.T("Menu");MethodInfo update=menuType==null?null:AccessTools.Method(menuType,"Update",Type.EmptyTypes);
        // If Menu.Update cannot be resolved, no prefix is installed and Escape is not intercepted.
        // Jotunn input blocking still works.
        if(update!=null)harmony.Patch(update,prefix:new HarmonyMethod(typeof(Plugin),"HandleEscape"));
        Logger.LogInfo("QuestForge input: Jotunn GUIManager; no movement or camera hooks.");
    }
    /// <summary>
    /// Returning false skips the original Menu.Update. Returning true lets it run normally.
    /// </summary>
    static bool HandleEscape(){
        Plugin plugin=Instance;if(plugin==null)return true;
        // Once Escape is consumed, any further Menu.Update call in the same frame is also skipped,
        // even though Close has already run.
        if(plugin.escapeHandledFrame==Time.frameCount)return false;
        if(!MenuOwnsInput||!Input.GetKeyDown(KeyCode.Escape))return true;
        plugin.escapeHandledFrame=Time.frameCount;plugin.Close();return false;
    }
    void AcquireMenuInput(){
        // The flag is set before the invoke. On failure, ReleaseMenuInput clears it and attempts
        // an unblock, and then the error is rethrown to the caller.
        if(menuInputHeld)return;menuInputHeld=true;
        try{jotunnBlockInput.Invoke(null,new object[]{true});}catch{ReleaseMenuInput();throw;}
    }
    void ReleaseMenuInput(){
        // The flag is cleared first, so a failed unblock is logged rather than thrown and is not
        // retried by later calls.
        if(!menuInputHeld)return;menuInputHeld=false;
        try{jotunnBlockInput.Invoke(null,new object[]{false});}catch(Exception e){Logger.LogError("QuestForge failed to release Jotunn input: "+e);}
    }
    /// <summary>
    /// A catalog model qualifies if its prefab has a Trader component or if it is one of the three
    /// listed names.
    /// </summary>
    string[] TraderModels(){return GameApi.Catalog("model").Where(name=>GameApi.Has(GameApi.Prefab(name),"Trader")||new[]{"Haldor","Hildir","BogWitch"}.Contains(name)).ToArray();}
    /// <summary>
    /// Falls back to the raw prefab name when localization returns a non-string or any step throws.
    /// </summary>
    string MerchantItemName(string name){try{string key=GameApi.ItemName(name);return GameApi.Try(GameApi.Singleton("Localization"),"Localize",key)as string??name;}catch{return name;}}
    void MerchantEditor(Npc d){
        // The editor is rebuilt on each draw. Its callbacks write straight into the draft NPC, and
        // offer rows are hidden while the shop is disabled.
        if(d.merchantOffers==null)d.merchantOffers=new List<MerchantOffer>();Label("Merchant settings",true,34);ToggleField("Enable merchant shop",d.merchantEnabled,v=>d.merchantEnabled=v);if(!d.merchantEnabled)return;
        Label("Merchant model: "+d.model,false,34);Btn("Choose existing trader model...",()=>Choose("Valheim traders",TraderModels(),v=>d.model=v));
        Label("Set your own stock. Prices are total Coins per purchase; stock is unlimited.",false,65);
        // The add button disappears at MaxOffers. Gold items and prefabs already offered are
        // excluded, and the page jumps to the new offer: the fourth offer gives page (4−1)/3 = 1.
        if(d.merchantOffers.Count<MerchantRules.MaxOffers)Btn("+ Add item to sell",()=>Choose("Choose item to sell",GameApi.Catalog("item").Where(x=>!RewardRules.IsGold(x)&&!d.merchantOffers.Any(o=>o.prefab==x)),v=>{d.merchantOffers.Add(new MerchantOffer{prefab=v});merchantEditPage=(d.merchantOffers.Count-1)/3;}));
        Btn("Copy ungated stock from selected Valheim trader",()=>ImportTraderStock(d));Label("Copy adds only new, unconditional native offers when available. Edit their prices below.",false,65);
        // The page is clamped at every draw, three offers per page. Seven offers allow pages 0–2,
        // and removing one drops the maximum to page 1.
        merchantEditPage=Mathf.Clamp(merchantEditPage,0,Math.Max(0,(d.merchantOffers.Count-1)/3));var rows=d.merchantOffers.Skip(merchantEditPage*3).Take(3).ToArray();
        // Each row's callbacks capture their own entry, and Remove deletes that exact object from
        // the list.
        for(int i=0;i<rows.Length;i++){var entry=rows[i];SectionLine();IconTextRow("Merchant item preview",entry.prefab,MerchantItemName(entry.prefab)+" ("+entry.prefab+")",44);Number("Quantity per purchase",entry.amount,v=>entry.amount=v,1,MerchantRules.MaxAmount);Number("Gold price",entry.price,v=>entry.price=v,1,MerchantRules.MaxPrice);Btn("Remove offer",()=>d.merchantOffers.Remove(entry));}
        // The pager appears only when there are more than three offers.
        if(d.merchantOffers.Count>3)Pages(d.merchantOffers.Count,3,merchantEditPage,p=>merchantEditPage=p);if(d.merchantOffers.Count==0)Label("No items yet. Add an item before opening the shop.",false,34);
    }
    /// <summary>
    /// When the model has no prefab, no Trader type, or no readable m_items list, the user is told
    /// to add items manually.
    /// </summary>
    void ImportTraderStock(Npc d){GameObject prefab=GameApi.Prefab(d.model);Type traderType=GameApi.T("Trader");Component trader=prefab==null||traderType==null?null:prefab.GetComponent(traderType);IEnumerable items=GameApi.Get(trader,"m_items")as IEnumerable;
        if(items==null){status="Native trader stock unavailable for this model. Add items manually.";return;}int copied=0;
        // Copying stops at MaxOffers. Only entries whose required global key is exactly empty are
        // taken, so a null key is skipped too. The prefab may be stored as a GameObject or a
        // Component.
        foreach(object i in items){if(d.merchantOffers.Count>=MerchantRules.MaxOffers)break;string requirement=GameApi.Get(i,"m_requiredGlobalKey")as string;if(requirement==null||requirement.Length!=0)continue;object value=GameApi.Get(i,"m_prefab");GameObject g=value as GameObject??(value as Component)?.gameObject;if(g==null||!GameApi.Has(g,"ItemDrop")||RewardRules.IsGold(g.name)||d.merchantOffers.Any(o=>o.prefab==g.name))continue;object stack=GameApi.Get(i,"m_stack");object price=GameApi.Get(i,"m_price");
            // Stack and price must both be ints in the range 1 to their MerchantRules limits, and
            // the item must appear in the item catalog.
            if(!(stack is int)||!(price is int)||(int)stack<1||(int)stack>MerchantRules.MaxAmount||(int)price<1||(int)price>MerchantRules.MaxPrice||!GameApi.Catalog("item").Contains(g.name))continue;
            d.merchantOffers.Add(new MerchantOffer{prefab=g.name,amount=(int)stack,price=(int)price});copied++;}
        // Only the draft list changes. The status message tells the user to save the NPC to apply
        // it.
        status="Copied "+copied+" native offers into draft. Save NPC to apply.";}
    void BuildMerchantShop(Npc n){StoryText(n.dialogue);SectionLine();Label("Merchant shop",true,34);
        // If the coin count throws, only a farewell action is offered.
        int coins;try{coins=GameApi.Count("Coins");}catch{Label("Coins inventory unavailable.",false,34);SetFooterAction("Farewell",()=>Close());return;}

        IconTextRow("Gold wallet","Coins","Your gold: "+coins.ToString(),38);
        // A validation problem, or an earlier rollback failure, replaces the offer list with a
        // message.
        string problem=MerchantRules.Validate(n);if(problem!=null||merchantTradingFailed){Label(problem??"Trading disabled after an inventory error.",false,76);SetFooterAction("Farewell",()=>Close());return;}
        // Matching is case-insensitive on both the prefab name and the localized name. An empty
        // filter matches every offer.
        var allOffers=n.merchantOffers.Where(o=>o.prefab.IndexOf(merchantShopFilter,StringComparison.OrdinalIgnoreCase)>=0||MerchantItemName(o.prefab).IndexOf(merchantShopFilter,StringComparison.OrdinalIgnoreCase)>=0).ToArray();
        // The shop shows five offers per page. Pressing Filter returns to the first page.
        Field("Search goods",merchantShopFilter,v=>merchantShopFilter=v,false);Btn("Filter",()=>merchantShopPage=0);merchantShopPage=Mathf.Clamp(merchantShopPage,0,Math.Max(0,(allOffers.Length-1)/5));
        // Each button captures the NPC id, prefab, amount and price by value, so a purchase is
        // checked against the offer as it was shown. Unaffordable offers still get a button, and
        // only the label changes.
        foreach(MerchantOffer offer in allOffers.Skip(merchantShopPage*5).Take(5)){SectionLine();
            IconTextRow("Merchant offer",offer.prefab,offer.amount+" x "+MerchantItemName(offer.prefab),42);
            // Never let an older frame's button buy a newly opened/replaced shop.
            string id=n.id,name=offer.prefab;int price=offer.price,amount=offer.amount;Btn((coins>=price?"Buy for ":"Not enough gold — ")+price+" gold",()=>BuyMerchantOffer(id,name,amount,price));}
        if(allOffers.Length==0)Label("No goods available.",false,34);
        if(allOffers.Length>5)Pages(allOffers.Length,5,merchantShopPage,p=>merchantShopPage=p);SetFooterAction("Farewell",()=>Close());}
    /// <summary>
    /// Purchases are refused while one is in progress, after a rollback failure, or within 0.25 s
    /// of the previous click.
    /// </summary>
    void BuyMerchantOffer(string id,string name,int amount,int price){
        if(merchantBuying||merchantTradingFailed||Time.unscaledTime<merchantNextBuy)return;
        // Bind the request to the currently spoken-to trader and visible
        // offer. Never transact from stale UI state after movement/world edits.
        if(blocked||tab!="Talk"||!merchantTalkShop||talkId!=id||sessionPlayer!=GameApi.Player||!ReadyToPlay()){status="Speak to the merchant first.";return;}
        // The NPC is fetched again by id near the player rather than reused from the drawn frame.
        Npc currentNpc=NearbyById(id);
        if(currentNpc==null||!currentNpc.merchantEnabled||MerchantRules.Validate(currentNpc)!=null){status="Merchant unavailable.";return;}
        // All three fields must match. A price or amount edited since drawing yields null and asks
        // the user to reopen the shop.
        MerchantOffer currentOffer=currentNpc.merchantOffers.FirstOrDefault(o=>o.prefab==name&&o.amount==amount&&o.price==price);
        if(currentOffer==null){status="Offer changed. Reopen the shop.";return;}
        // Mark the transaction as busy and rate-limit repeated clicks.
        merchantBuying=true;merchantNextBuy=Time.unscaledTime+.25f;
        try{
            // Comparing resolved item names blocks Coins under any prefab that maps to the same
            // item name.
            if(GameApi.ItemName(name)==GameApi.ItemName("Coins"))throw new InvalidOperationException("Coins cannot be sold.");
            // One operation with an inventory undo available on failure.
            MerchantRules.Purchase(currentOffer,GameApi.Count,()=>new Action(new GameApi.InventoryUndo().Restore),GameApi.Remove,GameApi.Give);
            status="Purchased "+amount+" x "+MerchantItemName(name)+" for "+price+" gold.";
        }catch(MerchantRollbackException rollback){merchantTradingFailed=true;status=rollback.Message;Logger.LogError(rollback);}
        catch(Exception e){status="Purchase cancelled: "+e.Message;Logger.LogDebug(status);}
        finally{merchantBuying=false;InvalidateMarkers();MarkUiDirty(false);}
    }
    void BindNpcMotion(){animateNpcs=Config.Bind("Performance","AnimateNpcs",true,"Animate nearby visual-only quest NPCs; disable to troubleshoot.");}
    /// <summary>
    /// HashSet.Add returns false for a key it already holds, so each warning key is logged at most
    /// once.
    /// </summary>
    void MotionWarn(string key,string message){if(motionWarnings.Add(key))Logger.LogWarning("QuestForge NPC animation: "+message);}
    /// <summary>
    /// Fields are cleared before destruction. Deactivating first silences the audio at once, since
    /// Unity defers Destroy to the end of the frame.
    /// </summary>
    void StopGreeting(){GameObject g=greetingObject;greetingObject=null;greetingIsPreview=false;greetingUntil=0;if(g!=null){g.SetActive(false);UnityEngine.Object.Destroy(g);}}
    /// <summary>
    /// Expects the current unscaled time, and ends the greeting once its computed length has
    /// passed.
    /// </summary>
    void TickGreeting(float now){if(greetingObject!=null&&now>=greetingUntil)StopGreeting();}
    /// <summary>
    /// The shipped clip sounds/NAME.wav is read like the event sounds; a missing or invalid file
    /// throws into PlayGreeting's catch, which stops the greeting and warns.
    /// </summary>
    bool PlayCustomGreeting(string name,Vector3 position,bool preview){
        // The clip is loaded before the current greeting stops. Unlike native sounds, no template
        // settings are copied, so the AudioSource keeps its own defaults and only Play is
        // attempted.
        AudioClip clip=LoadQuestClip(name,QuestSoundPath(name));StopGreeting();
        GameObject audio=greetingObject=new GameObject("QuestForge greeting audio");greetingIsPreview=preview;audio.transform.position=position;AudioSource source=audio.AddComponent<AudioSource>();
        GameApi.Try(source,"set_playOnAwake",false);GameApi.Try(source,"set_loop",false);GameApi.Try(source,"set_spatialBlend",preview?0f:1f);GameApi.Call(source,"set_clip",clip);GameApi.Call(source,"Play");
        // Uses the same timing formula as native greetings: length divided by pitch plus 0.5 s,
        // clamped to 1–120 s.
        float length=GameApi.Get(clip,"length") is float seconds?seconds:8f,pitch=GameApi.Get(source,"pitch") is float p?Math.Max(.1f,Math.Abs(p)):1f;greetingUntil=Time.unscaledTime+Math.Min(120,Math.Max(1,length/pitch+.5f));
        return true;
    }
}}
