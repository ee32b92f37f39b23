/*
 * Connects Groundwork's mass planting to the CraftFrom plugin's material API when that plugin is
 * loaded. Initialize binds static delegates to CraftFrom.API by reflection, requires contract
 * version 1, and patches Player's requirement check, piece placement, inventory-change handler and
 * ghost setup. While these patches are in place, the requirement check counts materials through
 * CraftFrom whenever MassPlantingSystem reports shared materials, and PlacePiece hands its
 * instantiated object to MassPlantingSystem. Request re-checks the contract and all five patches
 * before opening a CraftFrom transaction. Any failure calls Shutdown, which clears the delegates
 * and removes the patches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
namespace Groundwork {
  internal static class CraftFromCompatSystem {
    internal const string PluginGuid = "zenritor.CraftFrom";
    /// <summary>
    /// Filter passed to CraftFrom that accepts every inventory item.
    /// </summary>
    static readonly Func<ItemDrop.ItemData, bool> IncludeInventoryItem = _ => true;
    /// <summary>
    /// AccessTools.DeclaredMethod returns null when nothing matches, which is why Shutdown
    /// null-checks InventoryChanged and SetupGhost.
    /// </summary>
    static readonly MethodInfo Requirements = AccessTools.DeclaredMethod(typeof(Player),"HaveRequirements",new[]{typeof(Piece),typeof(Player.RequirementMode)});
    static readonly MethodInfo PlacePiece = AccessTools.DeclaredMethod(typeof(Player),nameof(Player.PlacePiece));
    static readonly MethodInfo InventoryChanged = AccessTools.DeclaredMethod(typeof(Player),"OnInventoryChanged",Type.EmptyTypes);
    static readonly MethodInfo SetupGhost = AccessTools.DeclaredMethod(typeof(Player),"SetupPlacementGhost",Type.EmptyTypes);
    static readonly MethodInfo InventoryCount = AccessTools.DeclaredMethod(typeof(Inventory),"CountItems",new[]{typeof(string),typeof(int),typeof(bool)});
    /// <summary>
    /// Delegate.CreateDelegate binds the API's static methods to these signatures, so the parameter
    /// lists must match the API exactly.
    /// </summary>
    delegate int CountMaterials(Player player,string[] names,int[] amounts,int maximum,Func<ItemDrop.ItemData,bool>? inventoryFilter);
    delegate IDisposable RequestMaterials(Player player,string[] names,int[] amounts,int maximum,Func<ItemDrop.ItemData,bool>? inventoryFilter,
      Func<bool> validate,Action<int,Action> apply,Action<int> rollback,Action<int,string> completed);
    static CountMaterials? _count;
    static RequestMaterials? _request;
    static Func<int>? _contract;
    static Func<bool>? _currentCheated;
    static Harmony? _harmony;
    /// <summary>
    /// Holds the player whose OnInventoryChanged is running on this thread. The prefix saves the
    /// previous value and the finalizer restores it, so nested calls unwind correctly.
    /// </summary>
    [ThreadStatic] static Player? _inventoryChangePlayer;
    /// <summary>
    /// Bind assigns all four delegates together and Shutdown clears all four, so IsActive is true
    /// only after a complete bind.
    /// </summary>
    internal static bool IsActive => _count is not null && _request is not null &&
      _contract is not null && _currentCheated is not null;
    internal static bool CurrentMaterialCheated => _currentCheated?.Invoke() == true;
    internal static void Initialize(Harmony harmony) {
      if (!Chainloader.PluginInfos.TryGetValue(PluginGuid,out var plugin)) return;
      try{
        // _harmony is set before any patch is applied, so a Shutdown from the catch can remove
        // whatever patches already went in. GetType with throwOnError throws if the API type is
        // absent.
        Bind(plugin.Instance.GetType().Assembly.GetType("CraftFrom.API",true)!);_harmony=harmony;
        harmony.Patch(Requirements,transpiler:new(typeof(CraftFromCompatSystem),nameof(RequirementsTranspiler)));
        harmony.Patch(PlacePiece,transpiler:new(typeof(CraftFromCompatSystem),nameof(PlacePieceTranspiler)));
        // A finalizer runs even when OnInventoryChanged throws, so the thread marker is always
        // restored.
        harmony.Patch(InventoryChanged!,prefix:new(typeof(CraftFromCompatSystem),nameof(BeginInventoryChange)),
          finalizer:new(typeof(CraftFromCompatSystem),nameof(EndInventoryChange)));
        harmony.Patch(SetupGhost!,prefix:new(typeof(CraftFromCompatSystem),nameof(AllowGhostSetup)));
        GroundworkPlugin.ModLogger.LogInfo("CraftFrom material contract 1 active for Groundwork planting.");
      }catch(Exception ex){Shutdown();
        GroundworkPlugin.ModLogger.LogWarning("CraftFrom planting integration unavailable: "+ex.GetBaseException().Message);}
    }
    /// <summary>
    /// The version is checked before anything else is bound. Fields are written only at the end, so
    /// a failure partway leaves the earlier state untouched.
    /// </summary>
    internal static void Bind(Type api){var contract=api.GetProperty("MaterialContractVersion",BindingFlags.Public|BindingFlags.Static)?.GetGetMethod();
      if(contract is null||contract.ReturnType!=typeof(int)||contract.GetParameters().Length!=0)
        throw new MissingMethodException(api.FullName,"MaterialContractVersion");
      var currentContract=(Func<int>)Delegate.CreateDelegate(typeof(Func<int>),contract);
      if(currentContract()!=1) throw new NotSupportedException("Unsupported material transaction contract.");
      var count=(CountMaterials)Delegate.CreateDelegate(typeof(CountMaterials),Method(api,"GetAvailableMaterialUnits",typeof(int),new[]{typeof(Player),typeof(string[]),typeof(int[]),typeof(int),typeof(Func<ItemDrop.ItemData,bool>)}));
      var request=(RequestMaterials)Delegate.CreateDelegate(typeof(RequestMaterials),Method(api,"RequestMaterialUse",typeof(IDisposable),
        new[]{typeof(Player),typeof(string[]),typeof(int[]),typeof(int),typeof(Func<ItemDrop.ItemData,bool>),
          typeof(Func<bool>),typeof(Action<int,Action>),typeof(Action<int>),typeof(Action<int,string>)}));
      var cheated=(Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>),Method(api,"GetCurrentMaterialCheated",typeof(bool),Type.EmptyTypes));
      _contract=currentContract;_count=count;_request=request;_currentCheated=cheated;}
    /// <summary>
    /// Re-reads the version on every call. An exception from CraftFrom counts as an invalid
    /// contract.
    /// </summary>
    internal static bool ValidateContract(){if(!IsActive)return false;
      try{return _contract!()==1;}catch{return false;}}
    static void BeginInventoryChange(Player __instance,out Player? __state){__state=_inventoryChangePlayer;_inventoryChangePlayer=__instance;}
    static void EndInventoryChange(Player? __state)=>_inventoryChangePlayer=__state;
    /// <summary>
    /// Returning false skips SetupPlacementGhost. This happens only while this player's own
    /// inventory change is in progress and MassPlantingSystem asks to defer the preview.
    /// </summary>
    static bool AllowGhostSetup(Player __instance)=>__instance!=_inventoryChangePlayer||
      !MassPlantingSystem.DeferInventoryPreview(__instance);
    /// <summary>
    /// Saves the global init and terrain-op flags and the modifier's enabled state, then restores
    /// them in finally so a throwing setup cannot leave them changed.
    /// </summary>
    internal static void RefreshPlacementGhost(Player player){
      bool initialize=ZNetView.m_forceDisableInit,terrain=TerrainOp.m_forceDisableTerrainOps;
      var oldGhost=GameAccess.PlacementGhost(player);
      var modifier=player.GetSelectedPiece().GetComponentInChildren<TerrainModifier>();
      bool modifierEnabled=modifier&&modifier.enabled;
      try{
        SetupGhost!.Invoke(player,null);
      }catch(Exception ex){
        // Destroys a ghost only if it differs from the one present before the call, so an existing
        // ghost is kept.
        var ghost=GameAccess.PlacementGhost(player);if(ghost&&ghost!=oldGhost){UnityEngine.Object.Destroy(ghost);GameAccess.PlacementGhost(player)=null;}
        GroundworkPlugin.ModLogger.LogWarning("Could not refresh planting preview: "+ex.GetBaseException().Message);
      }finally{ZNetView.m_forceDisableInit=initialize;TerrainOp.m_forceDisableTerrainOps=terrain;
        if(modifier)modifier.enabled=modifierEnabled;}
    }
    /// <summary>
    /// Commits at most once, and only after created() confirms a crop. If place throws after
    /// creating one, the catch still commits and then rethrows. If place returns without a crop, it
    /// throws. When commit itself throws, attempted stays true, so the catch does not commit again.
    /// </summary>
    internal static void ExecutePlacement(Action place,Func<bool> created,Action commit){
      bool committed=false,attempted=false;
      void Confirm(){if(attempted||!created())return;attempted=true;commit();committed=true;}
      try{place();Confirm();if(!committed)throw new InvalidOperationException(
        "The planting call returned without a verified created crop.");}catch{Confirm();throw;}
    }
    /// <summary>
    /// Merges requirements by prefab name using ordinal comparison and skips null, itemless or
    /// non-positive entries. For example, entries of 1 and 2 for the same prefab become one name
    /// with amount 3. An empty prefab name fails the whole lookup, checked addition throws on
    /// overflow, and false is returned when no usable entry remains.
    /// </summary>
    internal static bool TryCosts(Piece piece,out string[] names,out int[] amounts){
      var costs=new Dictionary<string,int>(StringComparer.Ordinal);
      foreach(var requirement in piece.m_resources){if(requirement is null||!requirement.m_resItem||requirement.m_amount<=0)continue;
        string name=Utils.GetPrefabName(requirement.m_resItem.gameObject);
        if(string.IsNullOrEmpty(name)){names=Array.Empty<string>();amounts=Array.Empty<int>();return false;}
        costs.TryGetValue(name,out int current);costs[name]=checked(current+requirement.m_amount);}
      // Keys and Values of the same dictionary enumerate in matching order, so the two arrays stay
      // index-aligned.
      names=costs.Keys.ToArray();amounts=costs.Values.ToArray();return names.Length>0;
    }
    internal static int Available(Player player,Piece piece,int maximum){
      if(!ValidateContract()||!TryCosts(piece,out var names,out var amounts))return 0;
      // Clamps the result to between 0 and maximum. A reported 7 with maximum 5 gives 5, and -1
      // gives 0.
      return Math.Max(0,Math.Min(maximum,_count!(player,names,amounts,maximum,IncludeInventoryItem)));
    }
    internal static IDisposable Request(Player player,Piece piece,int maximum,Func<bool> validate,
      Action<int,Action> apply,Action<int> rollback,Action<int,string> completed){
      if(!ValidateContract()||!TryCosts(piece,out var names,out var amounts))
        throw new InvalidOperationException("Material contract or planting requirements changed.");
      // Confirms that all five patches are still installed with this class's methods. If any are
      // gone, the integration shuts down instead of opening a transaction.
      var inventoryPatch=Harmony.GetPatchInfo(InventoryChanged);
      if(!HasPatch(Harmony.GetPatchInfo(Requirements)?.Transpilers,nameof(RequirementsTranspiler))||
         !HasPatch(Harmony.GetPatchInfo(PlacePiece)?.Transpilers,nameof(PlacePieceTranspiler))||
         !HasPatch(inventoryPatch?.Prefixes,nameof(BeginInventoryChange))||
         !HasPatch(inventoryPatch?.Finalizers,nameof(EndInventoryChange))||
         !HasPatch(Harmony.GetPatchInfo(SetupGhost)?.Prefixes,nameof(AllowGhostSetup))){
        Shutdown();throw new InvalidOperationException("The required planting integration patches are no longer installed.");}
      return _request!(player,names,amounts,maximum,IncludeInventoryItem,validate,apply,rollback,completed);
    }
    /// <summary>
    /// Replaces Inventory.CountItems inside HaveRequirements. When materials are shared, one
    /// available unit returns int.MaxValue so every per-resource comparison passes, and none
    /// returns 0. Errors are logged and count as 0.
    /// </summary>
    static int CountForPlanting(Inventory inventory,string name,int quality,bool matchWorldLevel,Player player,Piece piece){
      if(!MassPlantingSystem.UsesSharedMaterials(player,piece))
        return inventory.CountItems(name,quality,matchWorldLevel);
      try{return Available(player,piece,1)>0?int.MaxValue:0;}
      catch(Exception ex){GroundworkPlugin.ModLogger.LogWarning("Shared planting availability failed: "+ex.GetBaseException().Message);return 0;}
    }
    static IEnumerable<CodeInstruction> RequirementsTranspiler(IEnumerable<CodeInstruction> instructions){
      // Exactly one CountItems call is accepted. Otherwise the throw aborts the patch, and
      // Initialize's catch shuts the integration down.
      var list=instructions.ToList();if(list.Count(i=>i.Calls(InventoryCount))!=1)
        throw new NotSupportedException("Player.HaveRequirements material count contract changed.");
      foreach(var instruction in list){if(!instruction.Calls(InventoryCount)){yield return instruction;continue;}
        // Labels and exception blocks move to the first new instruction so that branches into the
        // original call still land here.
        yield return new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(instruction).MoveBlocksFrom(instruction);
        yield return new CodeInstruction(OpCodes.Ldarg_1);
        // The original three CountItems arguments stay on the stack; ldarg_0 (the Player) and
        // ldarg_1 (the Piece) add the last two parameters.
        yield return new CodeInstruction(OpCodes.Call,AccessTools.DeclaredMethod(typeof(CraftFromCompatSystem),
          nameof(CountForPlanting)));}
    }
    static IEnumerable<CodeInstruction> PlacePieceTranspiler(IEnumerable<CodeInstruction> instructions){
      // Exactly one Instantiate<GameObject>(GameObject, Vector3, Quaternion) call is accepted.
      var list=instructions.ToList();if(list.Count(IsInstantiate)!=1)
        throw new NotSupportedException("Player.PlacePiece creation contract changed.");
      foreach(var instruction in list){yield return instruction;
        // Inserted directly after Instantiate, so the call receives the newly created object from
        // the stack.
        if(IsInstantiate(instruction))yield return new CodeInstruction(OpCodes.Call,
          AccessTools.DeclaredMethod(typeof(MassPlantingSystem),nameof(MassPlantingSystem.RecordMaterialPlacement)));}
    }
    /// <summary>
    /// The delegates are cleared first so that IsActive turns false at once. Only this class's
    /// patch methods are removed, leaving other patches on those methods.
    /// </summary>
    internal static void Shutdown(){_count=null;_request=null;_contract=null;_currentCheated=null;
      if(_harmony is not null){_harmony.Unpatch(Requirements,AccessTools.DeclaredMethod(typeof(CraftFromCompatSystem),nameof(RequirementsTranspiler)));
        _harmony.Unpatch(PlacePiece,AccessTools.DeclaredMethod(typeof(CraftFromCompatSystem),nameof(PlacePieceTranspiler)));
        if(InventoryChanged is not null){_harmony.Unpatch(InventoryChanged,AccessTools.DeclaredMethod(typeof(CraftFromCompatSystem),nameof(BeginInventoryChange)));
          _harmony.Unpatch(InventoryChanged,AccessTools.DeclaredMethod(typeof(CraftFromCompatSystem),nameof(EndInventoryChange)));}
        if(SetupGhost is not null)_harmony.Unpatch(SetupGhost,AccessTools.DeclaredMethod(typeof(CraftFromCompatSystem),nameof(AllowGhostSetup)));
        _harmony=null;}}
    /// <summary>
    /// Looks up a public static method by exact parameter types and then requires the exact return
    /// type.
    /// </summary>
    static MethodInfo Method(Type api,string name,Type result,Type[] args){var method=api.GetMethod(name,BindingFlags.Public|BindingFlags.Static,null,args,null);
      if(method is null||method.ReturnType!=result)throw new MissingMethodException(api.FullName,name);return method;}
    internal static bool HasPatch(IEnumerable<Patch>? patches,string name){
      var method=AccessTools.DeclaredMethod(typeof(CraftFromCompatSystem),name);
      // Matches by patch method identity, so patches from other mods with similar names do not
      // count.
      return patches!=null&&patches.Any(patch=>patch.PatchMethod==method);
    }
    internal static bool IsInstantiate(CodeInstruction instruction)=>instruction.operand is MethodInfo method&&
      method.DeclaringType==typeof(UnityEngine.Object)&&method.Name==nameof(UnityEngine.Object.Instantiate)&&
      method.IsGenericMethod&&method.GetGenericArguments().SequenceEqual(new[]{typeof(GameObject)})&&
      method.GetParameters().Select(parameter=>parameter.ParameterType).SequenceEqual(new[]{
        typeof(GameObject),typeof(Vector3),typeof(Quaternion)});
  }
}
