/*
 * Implements three building features of the plugin. It refills building fuel from the local
 * player's inventory, and it turns a chosen shape, material and size into a blueprint draft that
 * is handed to world placement. It also draws the IMGUI panels for the generator and
 * nearby-objects tabs. Generator settings live in shared fields, and every change to them goes
 * through GeneratorChanged, which drops the draft and its preview so the next preview rebuilds its
 * pieces. Module measurements are cached per prefab and shape. Refill results are counted into a
 * BuildingJob supplied by the caller, and list and repair actions are disabled while a job runs.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace ValheimCheatMenu
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Adds up the stack sizes of inventory items that match at least one of the target's
        /// fuels. Any is tested per item, so an item matching two fuels is counted once. Returns 0
        /// when there is no local player.
        /// </summary>
        private int BuildingFuelStock(BuildingFuel target)
        {
            Player p=Player.m_localPlayer;
            return p==null?0:p.GetInventory().GetAllItems().Where(item=>target.Fuels.Any(fuel=>BuildingFuelMatches(item,fuel))).Sum(item=>item.m_stack);
        }
        /// <summary>
        /// Records its outcome in one result counter of the job: Skipped when the piece has no fuel
        /// target, Full when there is no room, and otherwise Changed or NoFuel depending on whether
        /// anything moved. Spent and Materials are also increased per transfer.
        /// </summary>
        private void RefillBuilding(Piece piece,BuildingJob job)
        {
            BuildingFuel target=GetBuildingFuel(piece);
            if(target==null){job.Skipped++;return;}
            // Room is computed from the current fuel level and the target maximum, and zero means
            // the building is already full.
            int room=BuildingRules.FuelRoom(ReadBuildingFuel(target),target.Maximum);
            if(room==0){job.Full++;return;}
            Inventory inventory=Player.m_localPlayer.GetInventory();int changed=0;
            foreach(ItemDrop fuel in target.Fuels)
            {
                // ToArray snapshots the matching items before the loop, because each transfer
                // removes items and may add them back, which would change the collection during
                // enumeration.
                foreach(ItemDrop.ItemData item in inventory.GetAllItems().Where(item=>BuildingFuelMatches(item,fuel)).ToArray())
                {
                    // Access and owner are checked again before every item. The exception leaves
                    // RefillBuilding, and any counts already added to the job remain.
                    if(!BuildingAccess(piece,true))
                        throw new InvalidOperationException("Доступ или владелец устройства изменился.");
                    // The clone is taken before the transfer consumes the stack, so the refund
                    // callback can re-add fuel with the same quality, variant and crafter.
                    ItemDrop.ItemData refund=item.Clone();
                    refund.m_customData=item.m_customData==null
                        ?new Dictionary<string,string>()
                        :new Dictionary<string,string>(item.m_customData);
                    // TransferFuel receives the stack size, the maximum and four callbacks. They
                    // read the current level, consume a count from the inventory, write the new
                    // level, and give a count back to the inventory. It returns the number of
                    // units moved.
                    int moved=BuildingRules.TransferFuel(item.m_stack,target.Maximum,
                        ()=>ReadBuildingFuel(target),
                        count=>{
                            // Consuming throws instead of returning false when the count is below
                            // 1 or the inventory no longer holds the fuel, so the refill stops
                            // through the exception path.
                            if(count<1||!UseBuildingFuel(fuel,count))
                                throw new InvalidOperationException("Топлива уже нет в инвентаре.");
                            return true;
                        },
                        value=>SetBuildingFuel(target,fuel,value),
                        count=>inventory.AddItem(
                            fuel.gameObject.name,count,refund.m_quality,refund.m_variant,
                            refund.m_crafterID,refund.m_crafterName
                        ));
                    changed+=moved;
                    job.Spent+=moved;
                    // Materials are keyed by translated display name, so two fuels that share a
                    // display name are summed under one entry.
                    string name=ResolveItemDisplayName(fuel.m_itemData.m_shared.m_name);
                    if(moved>0)
                    {
                        // For a name not yet present, TryGetValue leaves current at 0, so the
                        // first entry stores just moved.
                        job.Materials.TryGetValue(name,out var current);
                        job.Materials[name]=current+moved;
                    }
                    // Once the building is full, the inner loop stops; the matching check after it
                    // also ends the loop over fuels.
                    if(BuildingRules.FuelRoom(ReadBuildingFuel(target),target.Maximum)==0)break;
                }
                if(BuildingRules.FuelRoom(ReadBuildingFuel(target),target.Maximum)==0)break;
            }
            if(changed>0)job.Changed++;else job.NoFuel++;
        }

        /// <summary>
        /// Takes the prefab name from the GeneratorPrefabs table indexed by shape and material.
        /// Returns null while ZNetScene is not yet available.
        /// </summary>
        private GameObject GeneratorPrefab()
        {
            return ZNetScene.instance==null?null:ZNetScene.instance.GetPrefab(GeneratorPrefabs[_generatorShape,_generatorMaterial]);
        }
        /// <summary>
        /// The cached module is reused only for the same non-null prefab and the same shape,
        /// because stairs (shape 2) are measured differently from the bounding box.
        /// </summary>
        private GeneratorModule MeasureGeneratorModule(GameObject prefab)
        {
            if(prefab!=null&&prefab==_generatorMeasuredPrefab&&_generatorShape==_generatorMeasuredShape)
                return _generatorMeasuredModule;
            if(!StaticBuilding(prefab,false))
                throw new InvalidOperationException("Эта строительная деталь недоступна в текущей версии игры.");
            // Snap point world positions are converted into prefab-local coordinates, so the
            // prefab's own placement does not affect the sizes.
            var snaps=new List<Transform>();prefab.GetComponent<Piece>().GetSnapPoints(snaps);
            var local=snaps.Select(p=>prefab.transform.InverseTransformPoint(p.position)).ToList();
            if(local.Count<2)throw new InvalidOperationException("У детали нет подходящих точек стыковки.");
            // Component-wise min and max give the bounding box of the snaps. For snaps at
            // (-1,0,-1) and (1,0,1), Width=2, Depth=2, Height=0, CenterX=CenterZ=0 and BottomY=0.
            Vector3 min=local.Aggregate(Vector3.Min),max=local.Aggregate(Vector3.Max);
            var result=new GeneratorModule{Width=max.x-min.x,Depth=max.z-min.z,Height=max.y-min.y,
                CenterX=(max.x+min.x)*.5f,CenterZ=(max.z+min.z)*.5f,BottomY=min.y};
            // For stairs, the box result is replaced entirely by the module that StairModule
            // derives from the same snap points.
            if(_generatorShape==2)
                result=BuildingGeneratorRules.StairModule(local.Select(p=>new BuildingGeneratorRules.Snap{X=p.x,Y=p.y,Z=p.z}));
            // Bridge and tower shapes (3 and 4) are validated with the rules for shape 0.
            if(!result.Valid(_generatorShape>=3?0:_generatorShape))
                throw new InvalidOperationException("Не удалось определить шаг стыковки этой детали. Выбери другой материал.");
            // The cache is written only after validation passes, so a failed measurement is tried
            // again on the next call.
            _generatorMeasuredPrefab=prefab;_generatorMeasuredShape=_generatorShape;
            _generatorMeasuredModule=result;
            return result;
        }
        /// <summary>
        /// Bridge and tower pieces come from their own generators. Only shapes 0 to 2 measure the
        /// module here, and that may throw an InvalidOperationException.
        /// </summary>
        private List<BlueprintPiece> GeneratorPieces()
        {
            GameObject prefab=GeneratorPrefab();
            if(_generatorShape==3)return GenerateBridge(prefab);
            if(_generatorShape==4)return TowerGeneratorRules.Generate(CurrentTowerPlan());
            return BuildingGeneratorRules.Generate(_generatorShape,_generatorAcross,_generatorAlong,
                _generatorDoorway,prefab==null?null:prefab.name,MeasureGeneratorModule(prefab));
        }
        /// <summary>
        /// NormalizeTowerSize runs first, so the tower settings are normalised before the draft is
        /// dropped. The preview is cancelled only if it belongs to this draft, so other blueprint
        /// previews are left alone.
        /// </summary>
        private void GeneratorChanged()
        {
            NormalizeTowerSize();
            if(_generatorDraft!=null&&_blueprintPreviewId==_generatorDraft.Id)
                CancelEditPreview();
            _generatorDraft=null;
            _generatorStatus="Параметры изменены. Открой новый предпросмотр.";
        }
        /// <summary>
        /// When resume is true and a draft exists, the same draft is placed again. Otherwise pieces
        /// are regenerated under a fresh GUID, so its preview id differs from any earlier draft.
        /// All errors end up in the status line and the log.
        /// </summary>
        private void BeginGeneratorPlacement(bool resume)
        {
            try
            {
                if(!resume||_generatorDraft==null)
                {
                    var pieces=GeneratorPieces();
                    _generatorDraft=new BuildingBlueprint{Id=Guid.NewGuid().ToString("N"),
                        Name=_generatorShapes[_generatorShape]+" · "+(_generatorMaterial==0?"дерево":"камень"),
                        Pieces=pieces};
                    if(!_generatorDraft.Valid())throw new InvalidOperationException("Некорректная конструкция.");
                    Logger.LogInfo("[Building generator] "+_generatorDraft.Name+": "+_generatorAcross+
                        " × "+_generatorAlong+", деталей "+pieces.Count);
                    // The old preview is cancelled only after the new draft has validated, so a
                    // failed generation leaves the current preview in place.
                    CancelEditPreview();
                    // The placement rotation is reset to zero only for a new draft, so resuming
                    // keeps the chosen rotation.
                    _blueprintYaw="0";
                }
                BeginWorldBlueprintPlacement(_generatorDraft);
                // Placement reports through the blueprint status, which is copied here so the
                // generator panel shows it.
                _generatorStatus=_blueprintStatus;
            }catch(Exception e){_generatorStatus="Генератор: "+e.Message;Logger.LogWarning("[Building generator] "+e);}
        }
        /// <summary>
        /// Draws the label and a slider from 1 to max, rounded to whole modules, and advances y by
        /// 74. GeneratorChanged runs only when the rounded value actually changes.
        /// </summary>
        private void GeneratorNumber(string label,ref int value,float width,ref float y,int max=20)
        {
            BuildingText(new Rect(0,y,width,32),label+": "+value);y+=36;
            int selected=Mathf.RoundToInt(GUI.HorizontalSlider(new Rect(10,y,width-20,24),value,1f,max,_playerTrackStyle,_playerThumbStyle));y+=38;
            if(selected!=value){value=selected;GeneratorChanged();}
        }
        private void DrawBuildingGenerator(Rect area)
        {
            EnsureWorkshopTheme();
            float splitX=area.width*.49f;
            Rect controlsPanel=new Rect(0,0,splitX,area.height);
            Rect detailPanel=new Rect(splitX+12,0,area.width-splitX-12,area.height);
            WorkshopPanel(controlsPanel,"ГЕНЕРАТОР ПОСТРОЕК",1);
            WorkshopPanel(detailPanel,"КОНСТРУКЦИЯ И РАЗМЕЩЕНИЕ",2);
            Rect controlsClip=new Rect(18,76,controlsPanel.width-36,controlsPanel.height-94);
            // Bridge and tower shapes get a taller scroll area (1150 instead of 830) because their
            // extra option rows are drawn below the size sliders.
            _generatorControlsScroll=GUI.BeginScrollView(controlsClip,_generatorControlsScroll,
                new Rect(0,0,controlsClip.width-20,Mathf.Max(controlsClip.height,_generatorShape>=3?1150f:830f)));
            float w=controlsClip.width-22,y=0;bool enabled=GUI.enabled;
            // Shape buttons form two columns with 50 px rows. With 5 shapes that makes 3 rows, so
            // the line after the loop moves y down by 158.
            for(int i=0;i<_generatorShapes.Length;i++)
                if(WorldButton(new Rect((i%2)*w/2,y+i/2*50,w/2-4,44),_generatorShapes[i],_generatorShape==i)&&_generatorShape!=i)
                {_generatorShape=i;GeneratorChanged();}
            y+=Mathf.Ceil(_generatorShapes.Length/2f)*50+8;
            for(int i=0;i<2;i++)
                if(WorldButton(new Rect(i*w/2,y,w/2-4,42),i==0?"Дерево":"Камень",_generatorMaterial==i)&&_generatorMaterial!=i)
                    {_generatorMaterial=i;GeneratorChanged();}
            y+=54;
            // The two sliders keep the same fields for every shape; only their labels change. For
            // a wall, across is the length and along is the number of rows.
            GeneratorNumber(_generatorShape==1?"Длина, модулей":"Ширина, модулей",ref _generatorAcross,w,ref y);
            GeneratorNumber(_generatorShape==4?"Глубина основания, модулей":_generatorShape==3?"Длина, модулей":_generatorShape==0?"Глубина, модулей":_generatorShape==1?"Высота, рядов":"Секций лестницы",
                ref _generatorAlong,w,ref y);
            if(_generatorShape==3)DrawBridgeOptions(w,ref y);
            if(_generatorShape==4)DrawTowerOptions(w,ref y);
            if(_generatorShape==1)
            {bool v=BuildingToggle(new Rect(0,y,w,42),"Дверной проём",_generatorDoorway);y+=52;if(v!=_generatorDoorway){_generatorDoorway=v;GeneratorChanged();}}
            BuildingText(new Rect(0,y,w,90),"До 200 деталей. "+(_generatorShape==4?
                "Для лестниц основание увеличивается до нужного размера. Каменная башня меняет размер по 2 модуля. Вход — проём без двери.":
                _generatorShape==3?"Точка размещения — низ опор; без опор — настил. Опоры крайних рядов добавляются всегда.":
                _generatorShape==2?"Одна секция — готовая игровая лестница.":
                _generatorShape==1&&_generatorDoorway?"Проём шириной в модуль, высотой не менее 2 м. Дверь ставится отдельно.":"Размеры модулей берутся из игровых точек стыковки."));
            y+=102;
            // Preview is blocked when there is no player, a building job is running, or the part
            // count exceeds the selection limit.
            GUI.enabled=enabled&&Player.m_localPlayer!=null&&_buildingJob==null&&GeneratorPartCount()<=BuildingSelectionLimit;
            if(WorldButton(new Rect(0,y,w,48),"ПРЕДПРОСМОТР В МИРЕ",true))BeginGeneratorPlacement(false);
            y+=58;
            // Resuming and cancelling are available only while the active edit preview belongs to
            // the current draft.
            bool draft=_generatorDraft!=null&&_editPreview!=null&&_blueprintPreviewId==_generatorDraft.Id;
            GUI.enabled=enabled&&draft;
            if(WorldButton(new Rect(0,y,w,42),"ПРОДОЛЖИТЬ РАЗМЕЩЕНИЕ",false))BeginGeneratorPlacement(true);y+=52;
            if(WorldButton(new Rect(0,y,w,40),"ОТМЕНИТЬ ПРЕДПРОСМОТР",false)){CancelEditPreview();_generatorStatus="Предпросмотр отменён.";}
            y+=50;
            GUI.enabled=enabled&&_buildingJob==null&&_buildingHistory.Count>0;
            if(WorldButton(new Rect(0,y,w,42),"ОТМЕНИТЬ ДЕЙСТВИЕ · Ctrl+Z",false)){UndoBuildingAction();_generatorStatus=_buildingStatus;}
            GUI.enabled=enabled;
            GUI.EndScrollView();
            Rect detailClip=new Rect(detailPanel.x+18,76,detailPanel.width-36,detailPanel.height-94);
            _generatorDetailsScroll=GUI.BeginScrollView(detailClip,_generatorDetailsScroll,
                new Rect(0,0,detailClip.width-20,Mathf.Max(detailClip.height,680)));
            w=detailClip.width-22;y=0;
            GameObject prefab=GeneratorPrefab();
            Piece prototype=prefab==null?null:prefab.GetComponent<Piece>();
            if(prototype!=null&&prototype.m_icon!=null)DrawItemIcon(new ItemSearchEntry{Icon=prototype.m_icon},new Rect(w*.5f-44,y,88,88));
            y+=98;
            BuildingText(new Rect(0,y,w,44),prototype==null?"Деталь не загружена":ResolveItemDisplayName(prototype.m_name));y+=54;
            string facts;
            try{
                // Measuring here runs the same validation as generation, so an unusable material
                // shows its error in the facts card instead of the figures.
                GeneratorModule module=MeasureGeneratorModule(prefab);
                int count=_generatorShape==4?TowerGeneratorRules.Count(CurrentTowerPlan()):GeneratorPartCount();
                // A doorway removes ceil(2/Height - 0.0001) rows of pieces, but no more than the
                // wall has rows. With module height 1 that is 2 pieces, and with height 2 it is 1.
                // The small offset keeps an exact division from rounding up.
                if(_generatorShape==1&&_generatorDoorway)
                    count-=Math.Min(_generatorAlong,
                    (int)Math.Ceiling(2f/module.Height-.0001f));
                if(count>BuildingSelectionLimit)
                    throw new InvalidOperationException("Слишком много деталей. Уменьши размеры до 200 модулей.");
                if(_generatorShape==1&&_generatorDoorway&&_generatorAcross<2)
                    throw new InvalidOperationException("Для проёма нужна стена шириной хотя бы 2 модуля.");
                // The 1.999 tolerance lets a wall whose rows add up to exactly 2 m pass despite
                // float error.
                if(_generatorShape==1&&_generatorDoorway&&_generatorAlong*module.Height<1.999f)
                    throw new InvalidOperationException("Для дверного проёма нужна стена высотой хотя бы 2 м.");
                facts=_generatorShapes[_generatorShape]+" · деталей: "+count+" / 200\n";
                if(_generatorShape==0||_generatorShape>=3)
                    facts+="Основание: "+(_generatorAcross*module.Width).ToString("0.#")+
                        " × "+(_generatorAlong*module.Depth).ToString("0.#")+" м";
                else if(_generatorShape==1)
                    facts+="Стена: "+(_generatorAcross*module.Width).ToString("0.#")+" × "+(_generatorAlong*module.Height).ToString("0.#")+" м";
                else facts+="Ширина: "+(_generatorAcross*module.Width).ToString("0.#")+" м · Подъём: "+(_generatorAlong*module.Rise).ToString("0.#")+" м";
                if(_generatorShape==3&&_bridgeSupports)facts+=" · Опоры: "+(_bridgeLayers*BridgeModule(BridgePrefab(false)).Height).ToString("0.#")+" м";
                // Tower height is shown as 4 m per floor.
                if(_generatorShape==4)facts+=" · "+_towerFloors+" эт. · Высота: "+(_towerFloors*4f).ToString()+" м";
            }catch(Exception e){facts=e.Message;}
            WaveCard(new Rect(0,y,w,100));BuildingText(new Rect(10,y+8,w-20,84),facts);y+=114;
            BuildingText(new Rect(0,y,w,146),"ЛКМ — зафиксировать место\nQ / E — поворот, без фиксации\n"+
                "После фиксации: стрелки — сдвиг\nPage Up / Down — высота\nShift — точная подгонка\nEnter — разместить · Esc — отменить");y+=158;
            WaveCard(new Rect(0,y,w,130));BuildingText(new Rect(10,y+8,w-20,114),_generatorStatus);y+=142;
            BuildingText(new Rect(0,y,w,90),"Размещение без расхода ресурсов. Устойчивость и опоры проверяет игра. Готовая конструкция не занимает место в библиотеке чертежей.");
            GUI.EndScrollView();
        }
        /// <summary>
        /// The text is translated through MenuLanguage, and ShellText gets the untranslated text
        /// and the rect to build the label style.
        /// </summary>
        private void BuildingText(Rect rect,string text)
        {
            GUI.Label(rect,MenuLanguage.Text(text),ShellText(_playerLabelStyle,text,rect,true));
        }
        private bool BuildingToggle(Rect rect,string text,bool value)
        {
            // The on or off suffix is appended before translation, and the style follows the
            // current value.
            return GUI.Toggle(rect,value,MenuLanguage.Text(text+(value?" · ВКЛ":" · ВЫКЛ")),value?_playerOnStyle:_playerOffStyle);
        }
        private void BuildingRadiusControls(float width,ref float y)
        {
            BuildingText(new Rect(0,y,width,30),"Радиус: "+_buildingRadius+" м");y+=38;
            int radius=Mathf.RoundToInt(GUI.HorizontalSlider(new Rect(12,y,width-24,24),
                _buildingRadius,1,100,_playerTrackStyle,_playerThumbStyle));y+=42;
            // The radius and player-only filter both reset _buildingScanAt to 0 whenever they change.
            if(radius!=_buildingRadius){_buildingRadius=radius;_buildingScanAt=0;}
            bool playerOnly=BuildingToggle(new Rect(0,y,width,42),"Только постройки игроков",_buildingPlayerOnly);y+=50;
            if(playerOnly!=_buildingPlayerOnly){_buildingPlayerOnly=playerOnly;_buildingScanAt=0;}
        }
        /// <summary>
        /// While a job runs, shows its progress as processed index over piece count and offers to
        /// stop it via FinishBuildingJob(true).
        /// </summary>
        private void BuildingStatusPanel(float width,ref float y)
        {
            if(_buildingJob!=null)
            {
                BuildingText(new Rect(0,y,width,42),"Обработано: "+
                    _buildingJob.Index+" / "+_buildingJob.Pieces.Count);y+=48;
                if(WorldButton(new Rect(0,y,width,40),"ОСТАНОВИТЬ ОБРАБОТКУ",false))FinishBuildingJob(true);y+=48;
            }
            BuildingText(new Rect(0,y,width,132),_buildingStatus);y+=142;
        }
        private void DrawBuildingObjects(Rect area)
        {
            EnsureWorkshopTheme();
            float splitX=area.width*.55f;
            Rect listPanel=new Rect(0,0,splitX,area.height),actionPanel=new Rect(splitX+12,0,area.width-splitX-12,area.height);
            WorkshopPanel(listPanel,"ОБЪЕКТЫ РЯДОМ",0);
            WorkshopPanel(actionPanel,"ВЫДЕЛЕНИЕ И РЕМОНТ",1);
            Rect searchField=new Rect(18,74,listPanel.width-36,36);_buildingSearch=GUI.TextField(searchField,_buildingSearch,_playerInputStyle);
            if(string.IsNullOrEmpty(_buildingSearch))BuildingText(searchField,"Поиск деталей…");
            // Drops destroyed pieces (Unity null), pieces without read access, and pieces whose
            // name or object name does not match the search text.
            List<Piece> filtered=_buildingNearby.Where(p=>p!=null&&BuildingAccess(p,false)&&
                StorageTextMatch(BuildingName(p),p.gameObject.name,_buildingSearch)).ToList();
            BuildingText(new Rect(18,115,listPanel.width-36,30),"Найдено: "+filtered.Count+" · Выделено: "+
                BuildingSelectionCount+" / 200");
            // Each row takes 78 px, so the content height grows with the filtered count.
            Rect clip=new Rect(16,154,listPanel.width-32,Mathf.Max(20,listPanel.height-170)),content=new Rect(0,0,clip.width-20,Mathf.Max(clip.height,filtered.Count*78));
            _buildingListScroll=GUI.BeginScrollView(clip,_buildingListScroll,content);
            bool enabled=GUI.enabled;GUI.enabled=enabled&&_buildingJob==null;
            // Only visible rows are drawn. With scroll y at 390 and a clip height of 300, drawing
            // starts at row 5 and continues while i*78 < 768, up to row 9.
            for(int i=Mathf.Max(0,(int)(_buildingListScroll.y/78f));
                i<filtered.Count && i*78<_buildingListScroll.y+clip.height+78;i++)
            {
                Piece piece=filtered[i];var health=piece.GetComponent<WearNTear>();
                float distance=Vector3.Distance(piece.transform.position,Player.m_localPlayer.transform.position);
                // Health is shown as a percentage clamped to 0–100. Max(1, …) keeps a zero maximum
                // health from dividing by zero.
                string hp=health==null?"Без прочности":"Прочность: "+
                    Mathf.RoundToInt(100*Mathf.Clamp01(BuildingHealth(piece,health)/Mathf.Max(1,health.m_health)))+"%";
                hp+=" · "+distance.ToString("0")+" м";
                if(!BuildingView(piece).IsOwner())hp+=" · другой владелец";
                Rect row=new Rect(0,i*78,clip.width-22,70);
                // The click toggles the piece in a copy of the selection. Adding is refused once
                // the limit is reached, with a status message, and the copy is still passed to
                // SetBuildingSelection.
                if(WorldButton(row,"",_buildingSelected.Contains(piece))){
                    HashSet<Piece> selected=new HashSet<Piece>(_buildingSelected);
                    if(!selected.Remove(piece))
                        if(selected.Count<BuildingSelectionLimit)selected.Add(piece);
                        else _buildingStatus="Максимум 200 объектов в выделении.";
                    SetBuildingSelection(selected,"Выделение объекта");
                }
                // The icon frame and icon are drawn only during Repaint events.
                if(piece.m_icon!=null&&Event.current.type==EventType.Repaint)
                {Rect icon=new Rect(row.x+9,row.center.y-26,52,52);DrawMenuMotionTint(icon,new Color(.64f,.48f,.26f));DrawMenuMotionTint(InsetPageRect(icon,1),new Color(.19f,.2f,.21f));DrawItemIcon(new ItemSearchEntry{Icon=piece.m_icon},InsetPageRect(icon,4));}
                BuildingText(new Rect(70,row.y+4,row.width-78,30),BuildingName(piece));
                Rect fact=new Rect(70,row.y+34,row.width-78,28);GUI.Label(fact,MenuLanguage.Text(hp),ShellText(new GUIStyle(_playerLabelStyle){fontSize=16},hp,fact,true));
            }
            GUI.enabled=enabled;GUI.EndScrollView();
            Rect actionRect=new Rect(actionPanel.x+18,74,actionPanel.width-36,actionPanel.height-90);
            _buildingActionScroll=GUI.BeginScrollView(actionRect,_buildingActionScroll,
                new Rect(0,0,actionRect.width-20,Mathf.Max(actionRect.height,1320)));
            float aw=actionRect.width-22,ay=0;
            GUI.enabled=enabled&&_buildingJob==null&&Player.m_localPlayer!=null;
            if(WorldButton(new Rect(0,ay,aw,46),"ВЫДЕЛИТЬ ДВУМЯ ТОЧКАМИ",true))BeginWorldBuildingSelection(18);ay+=58;
            BuildingText(new Rect(0,ay,aw,70),"Свободная камера: ЛКМ задаёт углы на земле/блоках, F — в положении камеры. Enter — принять выделение.");ay+=80;
            WaveSectionHeading(new Rect(0,ay,aw,36),"СПИСОК И РЕМОНТ В РАДИУСЕ");
            ay+=44;
            BuildingRadiusControls(aw,ref ay);
            if(WorldButton(new Rect(0,ay,aw,42),"ОБНОВИТЬ СПИСОК",false))ScanBuildingPieces();ay+=50;
            if(WorldButton(new Rect(0,ay,aw,44),"ЧЕРТЁЖ ИЗ ВЫДЕЛЕНИЯ ("+BuildingSelectionCount+")",false))OpenBlueprintFromSelection();ay+=52;
            if(WorldButton(new Rect(0,ay,aw,42),"ПЕРЕКЛЮЧИТЬ ОБЪЕКТ В ПРИЦЕЛЕ",false))PickBuildingInCrosshair();ay+=50;
            if(WorldButton(new Rect(0,ay,aw,42),"СНЯТЬ ВЫДЕЛЕНИЕ",false))SetBuildingSelection(new Piece[0],"Сброс выделения");ay+=50;
            _buildingShowSelection=BuildingToggle(new Rect(0,ay,aw,42),"Подсветка выделенных в игре",_buildingShowSelection);ay+=58;
            WaveSectionHeading(new Rect(0,ay,aw,36),"РЕМОНТ ПРОЧНОСТИ");
            ay+=46;
            if(WorldButton(new Rect(0,ay,aw,44),"ПОЧИНИТЬ ВСЁ В РАДИУСЕ",false))BeginBuildingJob(false,false);ay+=52;
            // Repairing the selection also requires at least one selected piece.
            GUI.enabled=enabled&&_buildingJob==null&&_buildingSelected.Count>0&&Player.m_localPlayer!=null;
            if(WorldButton(new Rect(0,ay,aw,44),"ПОЧИНИТЬ ВЫДЕЛЕННОЕ В РАДИУСЕ",false))BeginBuildingJob(false,true);ay+=58;
            GUI.enabled=enabled&&_buildingJob==null&&_buildingHistory.Count>0;
            if(WorldButton(new Rect(0,ay,aw,44),"ОТМЕНИТЬ ПОСЛЕДНЕЕ · CTRL+Z",false))UndoBuildingAction();ay+=52;
            GUI.enabled=enabled;
            // Shows the history count against 20 and the name of the newest entry, which is the
            // last item in the list.
            BuildingText(new Rect(0,ay,aw,65),"История: "+_buildingHistory.Count+" / 20"+
                (_buildingHistory.Count>0?"\nПоследнее: "+_buildingHistory[_buildingHistory.Count-1].Name:""));ay+=74;
            BuildingStatusPanel(aw,ref ay);
            BuildingText(new Rect(0,ay,aw,130),"Ремонт восстанавливает прочность существующих деталей. Для уничтоженных частей используй «Восстановление базы» и заранее сохранённый снимок. Чужие сетевые объекты пропускаются.");
            GUI.EndScrollView();
        }
    }
}
