/*
 * A mutable state record holding position, grid cell, integrity and progress counters. Copy
 * duplicates only the fields from id to started, so value, budget, callLevel, lastCall and busy
 * start at their defaults and errorActors is a new empty set.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SelteRel;

internal class ShadowData
{
    public int id;
    public string path;
    public Vector3 pos;
    public Quaternion rot;
    public int kx;
    public int kz;
    public int method;
    public int integrity;
    public int maxIntegrity;
    public int status;
    public int progress;
    public int aux;
    public int depth;
    public bool started;
    public int value;
    public bool budget;
    public float callLevel;
    public float lastCall;
    public bool busy;
    public readonly HashSet<int> errorActors = new HashSet<int>();

    /// <summary>
    /// For example, kx = 3 and kz = -2 give "D:3:-2".
    /// </summary>
    public string Key => "D:" + kx + ":" + kz;

    public ShadowData Copy()
    {
        return new ShadowData
        {
            id = id, path = path, pos = pos, rot = rot, kx = kx, kz = kz,
            method = method, integrity = integrity, maxIntegrity = maxIntegrity,
            status = status, progress = progress, aux = aux, depth = depth,
            started = started
        };
    }
}
