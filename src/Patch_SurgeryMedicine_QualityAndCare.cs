/*
 * Prefix that edits the candidate list in place before vanilla picks ingredients, so vanilla's own
 * search sees the filtered, ordered list. It acts only on medical bills whose bill giver is a
 * Thing, and that Thing is used to look up the care category.
 */
using System.Collections.Generic;
using HarmonyLib;
using RimWorld;
using Verse;
using Verse.AI;

namespace StorageNetwork
{
    // Для медицинских bill'ов перед ванильным WorkGiver_DoBill.TryFindBestBillIngredientsInSet:
    // 1. убираем медикаменты, которые не разрешены категорией медицинской помощи пациента;
    // 2. сортируем кандидатов: сначала медикаменты, среди них — по убыванию MedicalPotency,
    //    при равенстве (и для прочих вещей) — по расстоянию до rootCell.

    [HarmonyPatch(typeof(WorkGiver_DoBill), "TryFindBestBillIngredientsInSet")]
    internal static class Patch_SurgeryMedicine_QualityAndCare
    {
        private static void Prefix(List<Thing> availableThings, Bill bill, IntVec3 rootCell)
        {
            // Null or empty lists, non-medical bills and bill givers that are not things are left
            // alone.
            if (availableThings == null || availableThings.Count == 0) return;
            if (!(bill is Bill_Medical medical)) return;
            if (!(medical.billStack?.billGiver is Thing actor)) return;

            var careCategory = WorkGiver_DoBill.GetMedicalCareCategory(actor);

            // Медикаменты вне разрешённой категории помощи не должны попасть в выбор.
            availableThings.RemoveAll(t => t != null
                && t.def.IsMedicine
                && !MedicalCareUtility.AllowsMedicine(careCategory, t.def));

            // Example order: medicine of potency 1.6, then 1.0, then non-medicine by distance.
            // Ties and non-medicine fall back to squared distance from rootCell. List.Sort is
            // unstable, so items that compare equal may swap.
            availableThings.Sort((a, b) =>
            {
                bool aM = a.def.IsMedicine;
                bool bM = b.def.IsMedicine;
                if (aM != bM) return aM ? -1 : 1;
                if (aM)
                {
                    float ap = a.def.GetStatValueAbstract(StatDefOf.MedicalPotency);
                    float bp = b.def.GetStatValueAbstract(StatDefOf.MedicalPotency);
                    // Comparing bp to ap, rather than ap to bp, gives descending potency.
                    int qCmp = bp.CompareTo(ap);
                    if (qCmp != 0) return qCmp;
                }
                float ad = (a.PositionHeld - rootCell).LengthHorizontalSquared;
                float bd = (b.PositionHeld - rootCell).LengthHorizontalSquared;
                return ad.CompareTo(bd);
            });
        }
    }
}
