/*
 * Dream hediff that stores a gently-woken flag and a subject name, both saved and loaded through
 * ExposeData.
 */
using UnityEngine;
using Verse;

namespace AnomalyResurrectionRitual;

public sealed class Hediff_Dream : HediffWithComps
{
    public bool gentlyWoken;
    public string subjectName;

    public override void ExposeData()
    {
        base.ExposeData();
        Scribe_Values.Look(ref gentlyWoken, "gentlyWoken");
        Scribe_Values.Look(ref subjectName, "subjectName");
    }
}
