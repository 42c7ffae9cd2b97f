/*
 * Holds the shared state of one chair replacement: the original and replacement targets, the
 * replacement human's identity, the plan stored before replacement, whether the replacement was
 * committed, and a prepare lease. bbf and bbg report whether the stored ride plan still matches
 * the original pair or the replacement pair, and give false on any exception. bbh tries to put
 * back previousPlan and, if the original pair is restored, retires the replacement. bbi starts an
 * nl state machine over this object and returns its task.
 */
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using OmsiHook;
using RalmeTo.Services;

namespace RalmeTo
{
    public partial class OmsiHookHandler
    {
        private sealed partial class dg
        {
            public OmsiHookHandler bbe;
            public WheelchairTargetContext target;
            public WheelchairTargetContext replacementTarget;
            public WheelchairRidePlanData previousPlan;
            public bool replacementStoreCommitted;
            public OmsiHumanBeingInst replacement;
            public int replacementAddress;
            public uint replacementIdCode;
            public int replacementHumanIndex;
            public WheelchairCompositePrepareLease prepareLease;
            internal bool bbf()
            {
                try
                {
                    return bbe.wheelchairRidePlanStore.TryLoad(out WheelchairRidePlanData actualPlan) == WheelchairRidePlanLookupResult.Found &&
                           DoesWheelchairRidePlanMatchTargetOccupantIdentity(actualPlan, target);
                }
                catch
                {
                    return false;
                }
            }
            internal bool bbg()
            {
                try
                {
                    // A PairNonce of 0 is treated as having no replacement pair, so the store is
                    // not read.
                    return replacementTarget.PairNonce != 0 &&
                           bbe.wheelchairRidePlanStore.TryLoad(out WheelchairRidePlanData actualPlan) == WheelchairRidePlanLookupResult.Found &&
                           DoesWheelchairRidePlanMatchTargetOccupantIdentity(actualPlan, replacementTarget);
                }
                catch
                {
                    return false;
                }
            }
            internal WheelchairCompositeRecoveryResult? bbh()
            {
                // If restoring the previous plan brings the original pair back, the replacement
                // human is retired and null is returned; otherwise the replacement target is
                // reported as not ready.
                bbe.TryPersistWheelchairCompositeRecovery(target.Human, previousPlan, out bool restoredPair);
                if (restoredPair)
                {
                    replacementStoreCommitted = false;
                    bbe.TryRetireExactHuman(replacement, replacementAddress, replacementIdCode, replacementHumanIndex);
                    return null;
                }
                return new WheelchairCompositeRecoveryResult(replacementTarget, false);
            }

            [AsyncStateMachine(typeof(nl))]
            internal Task<bool> bbi()
            {
                nl stateMachine = default;
                stateMachine.dgh = AsyncTaskMethodBuilder<bool>.Create();
                stateMachine.dgi = this;
                // The state is set to -1 before Start, and Start runs the state machine on the
                // calling thread up to its first await that has not completed.
                stateMachine.dgg = -1;
                stateMachine.dgh.Start(ref stateMachine);
                return stateMachine.dgh.Task;
            }
        }
    }
}
