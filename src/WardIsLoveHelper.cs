using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;

namespace ValheimHouseholds
{
    /// <summary>
    /// Helper class for WardIsLove integration - uses reflection to avoid hard dependency
    /// </summary>
    public static class WardIsLoveHelper
    {
        // WardIsLove type references (loaded via reflection)
        private static Type _apiType;
        private static Type _wardMonoscriptType;
        private static Type _permissionsManagerType;
        
        // Method references
        private static MethodInfo _isInsideWardMethod;
        private static MethodInfo _getWardObjectMethod;
        private static MethodInfo _isPermittedMethod;        // on WardMonoscript (newer)
        private static MethodInfo _checkAccessMethod;         // on WardMonoscript (older)
        private static MethodInfo _permissionsManagerIsPermittedMethod; // on PermissionsManager (hybrid)
        private static FieldInfo _permissionsManagerField;    // WardMonoscript.permissionsManager field
        
        // API instance (only valid when API class has a singleton/instance accessor)
        private static object _apiInstance;

        // Cached per-ward radius extension method and WardMonoscript instance methods
        private static MethodInfo _getWardRadiusExt;
        private static MethodInfo _isInsideMethod;
        private static MethodInfo _isEnabledMethod;

        // Track whether WardIsLove is installed and available
        private static bool _wardIsLoveInstalled = false;
        private static bool _initialized = false;
        private static readonly object _lock = new object();

        /// <summary>
        /// Manual initialization; also run lazily on first use
        /// </summary>
        public static void InitializeFromPlugin()
        {
            lock (_lock)
            {
                // The flag is set before detection runs, so a failed or partial detection is never
                // retried and later calls see the cached result.
                if (_initialized) return;
                _initialized = true;

                Plugin.Log.LogInfo("=== WardIsLove Detection Starting ===");

                // Try to find WardIsLove assembly by enumerating all loaded assemblies
                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    // Only the first assembly named WardIsLove is inspected; the return inside
                    // this block stops the search once it is found.
                    if (asm.GetName().Name == "WardIsLove")
                    {
                        Plugin.Log.LogInfo($"  Found WardIsLove assembly!");
                        
                        // Get type references
                        _apiType = asm.GetType("WardIsLove.API.API");
                        _wardMonoscriptType = asm.GetType("WardIsLove.Util.WardMonoscript");
                        _permissionsManagerType = asm.GetType("WardIsLove.WardManagers.PermissionsManager");

                        Plugin.Log.LogInfo($"  API type: {(_apiType?.FullName ?? "NULL")}");
                        Plugin.Log.LogInfo($"  WardMonoscript type: {(_wardMonoscriptType?.FullName ?? "NULL")}");
                        Plugin.Log.LogInfo($"  PermissionsManager type: {(_permissionsManagerType?.FullName ?? "NULL")}");

                        // Get methods
                        if (_apiType != null)
                        {
                            _isInsideWardMethod = _apiType.GetMethod("IsInsideWard", BindingFlags.Static | BindingFlags.Public);
                            Plugin.Log.LogInfo($"  IsInsideWard (static): {_isInsideWardMethod?.Name ?? "NULL"}");
                            
                            // GetWardObject is an instance method, so it is only usable together
                            // with the instance obtained below.
                            _getWardObjectMethod = _apiType.GetMethod("GetWardObject", BindingFlags.Instance | BindingFlags.Public);
                            Plugin.Log.LogInfo($"  GetWardObject (instance): {_getWardObjectMethod?.Name ?? "NULL"}");

                            _apiInstance = TryGetApiInstance(_apiType);
                            Plugin.Log.LogInfo($"  API instance: {(_apiInstance != null ? "obtained" : "NULL")}");
                        }

                        if (_wardMonoscriptType != null)
                        {
                            // WardMonoscript methods - try both newer and older API
                            _isPermittedMethod = _wardMonoscriptType.GetMethod("IsPermitted", BindingFlags.Instance | BindingFlags.Public);
                            Plugin.Log.LogInfo($"  IsPermitted method: {_isPermittedMethod?.Name ?? "NULL"}");

                            // Both static and instance flags are searched; the call site passes
                            // null as the target when the found method is static.
                            _checkAccessMethod = _wardMonoscriptType.GetMethod("CheckAccess", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public);
                            Plugin.Log.LogInfo($"  CheckAccess method: {_checkAccessMethod?.Name ?? "NULL"}");
                            
                            // Hybrid approach: CheckAccess may not exist,
                            // but IsPermitted is on PermissionsManager (accessed via permissionsManager field)
                            _permissionsManagerField = _wardMonoscriptType.GetField("permissionsManager", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                            Plugin.Log.LogInfo($"  permissionsManager field: {_permissionsManagerField?.Name ?? "NULL"}");
                        }
                        
                        // The PermissionsManager path needs both the type and the field, because
                        // IsPermitted is called on the object read from that field.
                        if (_permissionsManagerType != null && _permissionsManagerField != null)
                        {
                            _permissionsManagerIsPermittedMethod = _permissionsManagerType.GetMethod("IsPermitted", BindingFlags.Instance | BindingFlags.Public);
                            Plugin.Log.LogInfo($"  PermissionsManager.IsPermitted method: {_permissionsManagerIsPermittedMethod?.Name ?? "NULL"}");
                        }

                        // We need the permission check (via any of the three paths) plus
                        // GetWardObject and a usable API instance, or else the m_allAreas scan.
                        bool hasPermission = (_isPermittedMethod != null) || 
                            (_checkAccessMethod != null) ||
                            (_permissionsManagerField != null && _permissionsManagerIsPermittedMethod != null);
                        // Installed means at least one permission path and a way to find the ward:
                        // GetWardObject with an API instance, or the static m_allAreas that
                        // GetWardAt scans without them; anything less leaves every check failing
                        // open.
                        bool hasWardDetection = hasPermission && ((_getWardObjectMethod != null && _apiInstance != null)
                            || _wardMonoscriptType.GetField("m_allAreas", BindingFlags.Static | BindingFlags.Public) != null);

                        Plugin.Log.LogInfo($"  All methods found: {hasWardDetection}");

                        if (hasWardDetection)
                        {
                            _wardIsLoveInstalled = true;
                            Plugin.Log.LogInfo("WardIsLove detected - Will enforce Wilds building restrictions");
                        }
                        else
                        {
                            Plugin.Log.LogWarning("WardIsLove API incomplete - Wilds building enforcement disabled");
                        }
                        
                        return;
                    }
                }
                
                Plugin.Log.LogWarning("WardIsLove assembly not found - Wilds building enforcement disabled");
            }
        }
        
        /// <summary>
        /// Gets the ward GameObject at a position, or null if not in a ward / WardIsLove not installed
        /// </summary>
        public static GameObject GetWardAt(Vector3 pos)
        {
            // Lazy initialization for callers that run before the plugin calls
            // InitializeFromPlugin; the lock inside makes concurrent first calls safe.
            if (!_initialized)
            {
                InitializeFromPlugin();
            }
            
            // Returns null when detection was incomplete, so callers treat every position as
            // outside a ward.
            if (!_wardIsLoveInstalled) return null;

            try
            {
                // Newer WardIsLove APIs (instance): API.GetWardObject returns a ward GameObject or null.
                if (_getWardObjectMethod != null && _apiInstance != null)
                {
                    // The result may be a GameObject or a component on the ward; both are
                    // normalized to a GameObject and anything else counts as no ward.
                    object result = _getWardObjectMethod.Invoke(_apiInstance, new object[] { pos });
                    GameObject go = result as GameObject;
                    if (go != null) return go;

                    Component c = result as Component;
                    if (c != null) return c.gameObject;

                    return null;
                }

                // Fallback: iterate the public static WardMonoscript.m_allAreas collection manually,
                // skipping disabled wards and wards without a radius.
                IEnumerable allAreas = _wardMonoscriptType.GetField("m_allAreas", BindingFlags.Static | BindingFlags.Public)?.GetValue(null) as IEnumerable;
                // This fallback is reached only if GetWardObject or the instance is missing; a
                // missing field or non-enumerable value means no ward.
                if (allAreas == null) return null;

                // Method lookups are cached in static fields shared with DumpAllAreas, so each is
                // resolved at most once after it is found.
                if (_isEnabledMethod == null)
                    _isEnabledMethod = _wardMonoscriptType.GetMethod("IsEnabled", BindingFlags.Instance | BindingFlags.Public);
                if (_getWardRadiusExt == null)
                {
                    Type extType = _wardMonoscriptType.Assembly.GetType("WardIsLove.Extensions.WardMonoscriptExt");
                    if (extType != null)
                        _getWardRadiusExt = extType.GetMethod("GetWardRadius", BindingFlags.Static | BindingFlags.Public);
                }

                foreach (var item in allAreas)
                {
                    if (item == null) continue;

                    Component c = item as Component;
                    if (c == null) continue;

                    bool enabled = false;
                    // A failed or missing IsEnabled call leaves enabled false, so that ward is
                    // skipped rather than blocking the player.
                    try { if (_isEnabledMethod != null) enabled = (bool)_isEnabledMethod.Invoke(item, null); } catch { }
                    if (!enabled) continue;

                    float radius = 0f;
                    // Missing or failing radius lookups leave radius 0, which skips the ward; only
                    // a positive radius can contain the position.
                    try { if (_getWardRadiusExt != null) radius = (float)_getWardRadiusExt.Invoke(null, new object[] { item }); } catch { }
                    if (radius <= 0f) continue;

                    Vector3 wp = c.transform.position;
                    float dx = wp.x - pos.x;
                    float dz = wp.z - pos.z;  // horizontal distance only
                    // Squared distances avoid a square root; for example a ward 3 east and 4 north
                    // is 5 away, so 25 < 36 is inside a radius 6 ward. Height is ignored, so the
                    // ward acts as a vertical cylinder, and the boundary itself counts as outside.
                    if ((dx * dx + dz * dz) < radius * radius)
                        return c.gameObject;
                }

                return null;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"GetWardAt failed: {e.Message}");
                return null;
            }
        }

        /// <summary>
        /// Diagnostic: dumps WardIsLove m_allAreas and each ward's position, real radius,
        /// horizontal distance, IsEnabled and IsInside results against the given position.
        /// </summary>
        private static void DumpAllAreas(Vector3 pos)
        {
            // Diagnostic only; every failure is logged and swallowed so it never interrupts the
            // caller.
            try
            {
                Type type = _wardMonoscriptType;
                FieldInfo f = type.GetField("m_allAreas", BindingFlags.Static | BindingFlags.Public);
                if (f == null)
                {
                    Plugin.Log.LogWarning("  m_allAreas field not found");
                    return;
                }

                IEnumerable all = f.GetValue(null) as IEnumerable;
                if (all == null)
                {
                    Plugin.Log.LogWarning("  m_allAreas is null");
                    return;
                }

                if (_isEnabledMethod == null)
                    _isEnabledMethod = type.GetMethod("IsEnabled", BindingFlags.Instance | BindingFlags.Public);
                if (_isInsideMethod == null)
                    _isInsideMethod = type.GetMethod("IsInside", BindingFlags.Instance | BindingFlags.Public);
                if (_getWardRadiusExt == null)
                {
                    Type extType = _wardMonoscriptType.Assembly.GetType("WardIsLove.Extensions.WardMonoscriptExt");
                    if (extType != null)
                        _getWardRadiusExt = extType.GetMethod("GetWardRadius", BindingFlags.Static | BindingFlags.Public);
                }

                int count = 0;
                foreach (var item in all)
                {
                    count++;
                    if (item == null) { Plugin.Log.LogInfo($"  ward[?]=NULL"); continue; }

                    Component c = item as Component;
                    Vector3 wp = c != null ? c.transform.position : Vector3.zero;
                    // Uses the same horizontal-only distance as GetWardAt so logged values can be
                    // compared with its decision.
                    float dist = Vector3.Distance(new Vector3(wp.x, 0, wp.z), new Vector3(pos.x, 0, pos.z));

                    bool enabled = false;
                    bool inside = false;
                    float realRadius = -1f;

                    try { if (_isEnabledMethod != null) enabled = (bool)_isEnabledMethod.Invoke(item, null); } catch { }
                    try { if (_getWardRadiusExt != null) realRadius = (float)_getWardRadiusExt.Invoke(null, new object[] { item }); } catch { }
                    // IsInside is given the position and a zero second argument; a failure leaves
                    // inside false.
                    try { if (_isInsideMethod != null) inside = (bool)_isInsideMethod.Invoke(item, new object[] { pos, 0f }); } catch { }

                    Plugin.Log.LogInfo($"  ward[{count}] pos={wp} realRadius={realRadius} distXZ={dist:F1} enabled={enabled} isInside={inside}");
                }

                if (count == 0)
                    Plugin.Log.LogInfo("  m_allAreas is EMPTY (no wards loaded on this client)");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"DumpAllAreas failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Checks if a player is permitted in a ward. Returns true if WardIsLove not installed.
        /// </summary>
        public static bool IsPermittedInWard(GameObject wardObject, Player player)
        {
            // Every uncertain case returns true: missing WardIsLove, null arguments, missing
            // components, missing methods and exceptions all allow the action.
            if (!_wardIsLoveInstalled || player == null || wardObject == null)
                return true;  // Fail open: allow if WardIsLove not installed

            try
            {
                // Path 1: WardMonoscript.IsPermitted(long)
                if (_isPermittedMethod != null)
                {
                    Component wardComponent = wardObject.GetComponent(_wardMonoscriptType);
                    if (wardComponent == null) return true;
                    
                    // IsPermitted expects a player ID (long)
                    long playerID = player.GetPlayerID();
                    
                    // Call IsPermitted with the player ID
                    return (bool)_isPermittedMethod.Invoke(wardComponent, new object[] { playerID });
                }
                
                // Path 2: PermissionsManager.IsPermitted(long) (hybrid)
                // CheckAccess may not exist in the hybrid version; IsPermitted is on PermissionsManager instead
                if (_permissionsManagerIsPermittedMethod != null)
                {
                    Component wardComponent = wardObject.GetComponent(_wardMonoscriptType);
                    if (wardComponent == null || _permissionsManagerField == null) return true;
                    
                    object permManager = _permissionsManagerField.GetValue(wardComponent);
                    if (permManager == null) return true;
                    
                    long playerID = player.GetPlayerID();
                    // The player ID is boxed as a long to match the reflected IsPermitted(long)
                    // signature; a different parameter type makes Invoke throw and the catch
                    // allows the action.
                    return (bool)_permissionsManagerIsPermittedMethod.Invoke(permManager, new object[] { playerID });
                }
                
                // Path 3: WardMonoscript.CheckAccess() - older WardIsLove
                if (_checkAccessMethod != null)
                {
                    Component wardComponent = wardObject.GetComponent(_wardMonoscriptType);
                    if (wardComponent == null) return true;
                    
                    // CheckAccess() only works for the local player
                    // If checking a remote player, fail open (allow)
                    if (Player.m_localPlayer != null && player != Player.m_localPlayer)
                    {
                        return true;  // Fail open: can't check other players' permissions client-side
                    }
                    
                    // Get ward position for CheckAccess (4-param overload: Vector3, roundness, sendMessages, useShield)
                    Vector3 wardPos = wardObject.transform.position;
                    
                    // Call CheckAccess with position and defaults: roundness=0, sendMessages=false, useShield=true
                    return (bool)_checkAccessMethod.Invoke(_checkAccessMethod.IsStatic ? null : wardComponent, 
                        new object[] { wardPos, 0f, false, true });
                }
                
                return true;  // No method found, fail open
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"IsPermittedInWard failed: {ex.Message}");
                return true;  // Fail open: allow if check fails
            }
        }

        /// <summary>
        /// Tries a static Instance property, then a static Instance field, then a parameterless
        /// constructor; null is returned only when all three fail.
        /// </summary>
        private static object TryGetApiInstance(Type apiType)
        {
            // Some API builds expose a singleton/instance on a static property or field.
            PropertyInfo prop = apiType.GetProperty("Instance", BindingFlags.Static | BindingFlags.Public);
            if (prop != null)
            {
                object v = prop.GetValue(null);
                if (v != null) return v;
            }

            FieldInfo field = apiType.GetField("Instance", BindingFlags.Static | BindingFlags.Public);
            if (field != null)
            {
                object v = field.GetValue(null);
                if (v != null) return v;
            }

            // Fallback: construct API instance if it has a public default ctor.
            try
            {
                // Throws and returns null for abstract or static API types or ones without a
                // public parameterless constructor.
                return Activator.CreateInstance(apiType);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Failed to create WardIsLove API instance: {e.Message}");
                return null;
            }
        }
    }
}
