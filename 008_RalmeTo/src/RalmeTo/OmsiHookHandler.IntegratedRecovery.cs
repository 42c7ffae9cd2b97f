/*
 * Prepares a wheelchair passenger for the player's OMSI vehicle at its scheduled next stop and
 * leaves the outcome in owner.result. The first run checks the vehicle, its generation and ID, the
 * map and the schedule, and keeps the stop, schedule key and plan data in fields so later
 * resumptions can reuse them. It then takes an onboard occupant, reuses one waiting at the stop,
 * or spawns a new one. Reused occupants are rebound to their chair or integrated model, vehicle
 * and stop are checked again, and the exit plan is resolved and saved. dfa records which of three
 * awaits is pending, and any failure after the first phase restores cabin isolation before the
 * exception goes to dfb.
 */
using OmsiHook;
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using RalmeTo.Services;

namespace RalmeTo
{
    public partial class OmsiHookHandler
    {
        private sealed partial class de
        {
            internal partial struct nj : IAsyncStateMachine
            {
                /// <summary>
                /// Each call picks up from dfa: 0 means a spawn was pending, 1 an integrated bind,
                /// 2 a composite bind, and any other value runs the checks from the start.
                /// </summary>
                void IAsyncStateMachine.MoveNext()
                {
                    // This is a local, so it only holds a value during the first run; after a
                    // resumption the code relies on dfm and dfu, which are fields.
                    WheelchairOccupantIdentity? onboardOccupant = null;
                    int state = dfa;
                    de owner = dfc;
                    try
                    {
                        // Casting to uint turns negative states such as -1 into huge values, so
                        // one comparison picks out a first run; states 0 to 2 skip these checks
                        // because the fields already hold their results.
                        if ((uint)state > 2u)
                        {
                            ObjectDisposedException.ThrowIf(owner.bba.disposed, owner.bba);
                            OmsiRoadVehicleInst playerVehicleInstance = owner.bba.GetPlayerVehicleInstance();
                            if (playerVehicleInstance == null)
                            {
                                throw new InvalidOperationException("OMSI has no active player vehicle.");
                            }

                            dfd = playerVehicleInstance;
                            // The generation is read with Volatile.Read so that another thread's
                            // vehicle switch is visible; together with dff it lets
                            // IsExpectedActiveVehicle detect that a different vehicle took over.
                            dfe = Volatile.Read(in owner.bba.activeVehicleGeneration);
                            dff = dfd.IDCode;
                            // dfg is the vehicle's object address, which the cabin isolation,
                            // onboard and reuse lookups all need; without it the run stops here.
                            if (!TryGetObjectAddress(dfd, out dfg))
                            {
                                throw new InvalidOperationException("Aktivní vozidlo ještě není připravené.");
                            }

                            // An IDCode of 0 is treated as having no identity, so the run cannot
                            // tell this vehicle apart from a replacement and stops.
                            if (dff == 0 || !owner.bba.IsExpectedActiveVehicle(dfd, dff, dfe))
                            {
                                throw new InvalidOperationException(
                                    "The active OMSI vehicle changed before the stop could be read.");
                            }

                            // dfh is passed to the spawn and both bind calls and is stored in the
                            // result.
                            dfh = owner.bba.EnsureWheelchairVehicleIsSupported(dfd);
                            OmsiMap map = owner.bba.omsi.Globals.Map;
                            // Schedule_Active_var is a float flag, so anything at or below 0.5
                            // counts as off; negative stop values or indices mean OMSI has no next
                            // stop yet.
                            if (map.IsNull || !map.Loaded || !dfd.AI_Scheduled_Info_Valid || dfd.Schedule_Active_var <= 0.5f ||
                                dfd.AI_Scheduled_NextBusstop < 0 || dfd.AI_Scheduled_NextBusstopIndex < 0)
                            {
                                throw new InvalidOperationException("OMSI has no valid scheduled next stop yet.");
                            }

                            dfi = dfd.AI_Scheduled_NextBusstopIDCode;
                            dfj = dfd.AI_Scheduled_NextBusstopIndex;
                            // Both 0 and uint.MaxValue are rejected as stop IDs, so dfi always
                            // holds a usable ID in the steps below.
                            if (dfi == 0 || dfi == uint.MaxValue)
                            {
                                throw new InvalidOperationException("OMSI did not expose an ID for the next stop.");
                            }

                            // This second identity check covers the schedule reads above it; a
                            // vehicle switch between the two checks would otherwise mix one
                            // vehicle's stop with another's ID.
                            if (!owner.bba.IsExpectedActiveVehicle(dfd, dff, dfe))
                            {
                                throw new InvalidOperationException(
                                    "The active OMSI vehicle changed while the stop was being read.");
                            }

                            // dfk identifies the timetable trip by start day, line, tour, tour
                            // entry and trip. It is saved with the plan and used to look the plan
                            // up again.
                            dfk = new OmsiScheduleKey(dfd.AI_Scheduled_StartDay, dfd.AI_Scheduled_Line, dfd.AI_Scheduled_Tour,
                                dfd.AI_Scheduled_TourEntry, dfd.AI_Scheduled_Trip);
                            dfl = dfd.AI_Scheduled_NextBusstop;
                            onboardOccupant = owner.bba.FindOnboardWheelchair(dfd, dff, dfg,
                                out var hasAmbiguousPair, out var storedPairIdentity,
                                out var persistentPlan);
                            // When a stored pair lacks exact identities for both passenger and
                            // chair, the run stops instead of guessing which humans belong
                            // together.
                            if (hasAmbiguousPair)
                            {
                                throw new InvalidOperationException("Uložený pár cestujícího a vozíku zatím nemá obě přesné identity.");
                            }

                            // dfm decides whether cabin isolation is started and whether the
                            // human's target station is written; both happen only for a passenger
                            // who is not yet aboard.
                            dfm = onboardOccupant.HasValue;
                            // dfr records whether a ride plan could be built from the next stop
                            // dfl. The run stops only when there is no plan and no onboard
                            // occupant, because an onboard occupant can still get a plan from
                            // recovery or the current exit plan.
                            dfr = TryCreateWheelchairRidePlan(dfd, dfl,
                                out dfn, out dfo,
                                out dfp, out dfq);
                            if (!dfr && !dfm)
                            {
                                throw new InvalidOperationException(
                                    "Na tomto spoji už za příští zastávkou není bezpečný cíl výstupu.");
                            }

                            // dfs starts as null so the restore call in the catch has nothing to
                            // undo if isolation never began; dft starts false and turns true only
                            // for a freshly spawned occupant.
                            dfs = null;
                            dft = false;
                        }
                        try
                        {
                            ConfiguredTaskAwaitable<bool>.ConfiguredTaskAwaiter bindAwaiter;
                            bool bindingFailed;
                            if (state != 2)
                            {
                                if (state != 1)
                                {
                                    ConfiguredTaskAwaitable<WheelchairOccupantIdentity>.ConfiguredTaskAwaiter spawnAwaiter;
                                    if (state == 0)
                                    {
                                        // Resuming after the spawn: the stored awaiter is taken
                                        // and its field cleared, and the state is set to -1 before
                                        // GetResult, so a spawn exception reaches the catches with
                                        // no await marked pending.
                                        spawnAwaiter = dfv;
                                        dfv = default(ConfiguredTaskAwaitable<WheelchairOccupantIdentity>.ConfiguredTaskAwaiter);
                                        state = dfa = -1;
                                        dfu = spawnAwaiter.GetResult();
                                        dft = true;
                                    }
                                    else
                                    {
                                        // Isolation only starts for a new boarding. The handle in
                                        // dfs is handed to the result on success or restored on
                                        // failure.
                                        if (!dfm)
                                        {
                                            dfs = owner.bba.BeginWheelchairCabinIsolation(dfd, dff, dfg);
                                        }

                                        // The order of preference is the onboard occupant, then
                                        // one reusable at stop dfi, then a new spawn. For example,
                                        // with nobody aboard and a matching pair waiting, the
                                        // waiting pair is reused and dft stays false, so it is
                                        // rebound below.
                                        WheelchairOccupantIdentity? reusableOccupant = onboardOccupant ??
                                            owner.bba.FindReusableWheelchairAtStop(dfi, dfd, dff, dfg, true);
                                        if (reusableOccupant.HasValue)
                                        {
                                            dfu = reusableOccupant.Value;
                                        }
                                        else
                                        {
                                            // The spawn gets the full plan context (vehicle, ID,
                                            // schedule key, route identity, boarding and exit
                                            // indices, exit name), so a new occupant is created
                                            // with the same destination data that is saved later.
                                            spawnAwaiter = owner.bba.SpawnIntegratedWheelchairAtStopAsync(dfi, dfe, dfh,
                                                    new WheelchairCompositePlanContext(dfd, dff, dfk, dfn, dfl, dfo, dfp, dfq))
                                                .ConfigureAwait(false).GetAwaiter();
                                            // If the spawn is still running, the state becomes 0,
                                            // the awaiter is kept in dfv and the builder calls
                                            // MoveNext again when it finishes, which enters the
                                            // state 0 branch above.
                                            if (!spawnAwaiter.IsCompleted)
                                            {
                                                state = dfa = 0;
                                                dfv = spawnAwaiter;
                                                dfb.AwaitUnsafeOnCompleted(ref spawnAwaiter, ref this);
                                                return;
                                            }

                                            dfu = spawnAwaiter.GetResult();
                                            dft = true;
                                        }
                                    }

                                    bindingFailed = false;
                                    // Only reused occupants (dft false) are rebound, because a
                                    // fresh spawn is already set up; integrated-model occupants
                                    // rebind their presentation from the stored rider path and
                                    // pair nonce.
                                    if (!dft && dfu.OccupantMode == WheelchairOccupantMode.IntegratedModel)
                                    {
                                        bindAwaiter = owner.bba
                                            .BindWheelchairIntegratedPresentationCoreAsync(dfu.Human, dfu.HumanAddress,
                                                dfu.HumanIdCode, dfu.RiderHumanPath, dfu.PairNonce, dfh).ConfigureAwait(false).GetAwaiter();
                                        if (!bindAwaiter.IsCompleted)
                                        {
                                            // State 1 resumes in the else branch below, which
                                            // reads the bind result and then falls through to the
                                            // same failure check.
                                            state = dfa = 1;
                                            dfw = bindAwaiter;
                                            dfb.AwaitUnsafeOnCompleted(ref bindAwaiter, ref this);
                                            return;
                                        }

                                        bindingFailed = !bindAwaiter.GetResult();
                                    }
                                }
                                else
                                {
                                    bindAwaiter = dfw;
                                    dfw = default(ConfiguredTaskAwaitable<bool>.ConfiguredTaskAwaiter);
                                    state = dfa = -1;
                                    bindingFailed = !bindAwaiter.GetResult();
                                }

                                if (bindingFailed)
                                {
                                    throw new InvalidOperationException("Uložený model vozíku se nepodařilo obnovit u přesného cestujícího.");
                                }

                                // A reused composite occupant needs its chair; a null chair counts
                                // as a failed binding and stops the run at the check below.
                                if (!dft && dfu.OccupantMode == WheelchairOccupantMode.Composite)
                                {
                                    if (dfu.Chair == null)
                                    {
                                        bindingFailed = true;
                                    }
                                    else
                                    {
                                        bindAwaiter = owner.bba.BindWheelchairCompositeCoreAsync(dfu.Human, dfu.Chair,
                                            dfh).ConfigureAwait(false).GetAwaiter();
                                        if (!bindAwaiter.IsCompleted)
                                        {
                                            // State 2 resumes in the outer else branch, skipping
                                            // the integrated steps and going straight to the
                                            // composite failure check.
                                            state = dfa = 2;
                                            dfw = bindAwaiter;
                                            dfb.AwaitUnsafeOnCompleted(ref bindAwaiter, ref this);
                                            return;
                                        }

                                        bindingFailed = !bindAwaiter.GetResult();
                                    }
                                }
                            }
                            else
                            {
                                bindAwaiter = dfw;
                                dfw = default(ConfiguredTaskAwaitable<bool>.ConfiguredTaskAwaiter);
                                state = dfa = -1;
                                bindingFailed = !bindAwaiter.GetResult();
                            }

                            if (bindingFailed)
                            {
                                throw new InvalidOperationException(
                                    "Uložený vozík se nepodařilo znovu bezpečně spojit s cestujícím.");
                            }

                            // Only a reused composite pair is recorded as attached here, keyed by
                            // generation, vehicle ID and the chair and human identities.
                            if (!dft && dfu.OccupantMode == WheelchairOccupantMode.Composite)
                            {
                                owner.bba.RememberAttachedWheelchairComposite(dfe, dff, dfu.HumanAddress,
                                    dfu.HumanIdCode, dfu.ChairAddress, dfu.ChairIdCode, dfu.ChairHumanIndex,
                                    dfu.PairNonce);
                            }

                            // The awaits above may have given OMSI time to move on, so vehicle
                            // identity and both stop ID and stop index are compared again with the
                            // values captured in the first run.
                            if (!owner.bba.IsExpectedActiveVehicle(dfd, dff, dfe) ||
                                dfd.AI_Scheduled_NextBusstopIDCode != dfi ||
                                dfd.AI_Scheduled_NextBusstopIndex != dfj)
                            {
                                throw new InvalidOperationException("Vozidlo nebo příští zastávka se během přípravy změnily.");
                            }

                            // A stored plan that matches this occupant's exact identity replaces
                            // the plan fields; a mismatching or corrupt stored plan stops the run
                            // rather than being overwritten.
                            switch (owner.bba.TryRecoverWheelchairRidePlan(dfu.Human, dfd,
                                dfk, out var plan, dfu.OccupantMode,
                                dfu.Chair, dfu.ChairIdCode,
                                dfu.ChairHumanIndex,
                                dfu.ChairHumanPath,
                                dfu.RiderHumanPath,
                                dfu.PairNonce))
                            {
                                case WheelchairRidePlanLookupResult.Found:
                                    dfl = plan.BoardingRouteStopIndex;
                                    dfn = plan.RouteIdentity;
                                    dfo = plan.ExitRouteStopIndex;
                                    dfp = plan.ExitStopIndex;
                                    dfq = plan.ExitStopName;
                                    break;
                                case WheelchairRidePlanLookupResult.Invalid:
                                    throw new InvalidOperationException(
                                        "U tohoto vozíčkáře je uložen jiný nebo poškozený cíl výstupu; čekám na přesnou shodu trasy.");
                                default:
                                    // Any other lookup result keeps the plan built in the first
                                    // run. Because a missing plan without an onboard occupant
                                    // already stopped the run, reaching the exit-plan call here
                                    // means an onboard occupant, whose exit plan is built from the
                                    // vehicle's current next stop.
                                    if (!dfr && (!dfm || !TryCreateCurrentWheelchairExitPlan(dfd,
                                            dfd.AI_Scheduled_NextBusstop,
                                            out dfl, out dfn,
                                            out dfo, out dfp,
                                            out dfq)))
                                    {
                                        throw new InvalidOperationException(
                                            "Aktuální přesný cíl výstupu vozíčkáře zatím není dostupný.");
                                    }
                                    break;
                            }

                            // The target is written only for a passenger not yet aboard and only
                            // in these AI modes; the fields are read back afterwards so that a
                            // write OMSI did not keep is caught.
                            if (!dfm && dfu.Human.AIModeEx is OmsiHumanAIModeEX.MOVE_TO or
                                    OmsiHumanAIModeEX.OVERTAKE or OmsiHumanAIModeEX.LEAVE_VEHICLE or
                                    OmsiHumanAIModeEX.BOARD_TO_FIRST_SEAT)
                            {
                                dfu.Human.Target_Station = dfq;
                                dfu.Human.Target_Station_Termini_Index = dfp;
                                dfu.Human.Pre_Target_Station_Reached = false;
                                if (!string.Equals(dfu.Human.Target_Station, dfq, StringComparison.Ordinal) ||
                                    dfu.Human.Target_Station_Termini_Index != dfp ||
                                    dfu.Human.Pre_Target_Station_Reached)
                                {
                                    throw new InvalidOperationException(
                                        "OMSI nepotvrdilo přesný cíl výstupu čekajícího vozíčkáře.");
                                }
                            }

                            // The plan is saved with the full pair identity (chair ID, index,
                            // paths, nonce), so later lookups can match the exact pair.
                            if (!owner.bba.SaveWheelchairRidePlan(dfu.Human, dfd, dfk,
                                dfn, dfl, dfo, dfp, dfq,
                                dfu.OccupantMode,
                                dfu.ChairIdCode,
                                dfu.ChairHumanIndex,
                                dfu.ChairHumanPath,
                                dfu.RiderHumanPath,
                                dfu.PairNonce))
                            {
                                throw new InvalidOperationException("Nepodařilo se bezpečně uložit identitu cestujícího a vozíku.");
                            }

                            // The result collects every value captured above, including the
                            // isolation handle dfs, which from here on belongs to the result and
                            // is not restored.
                            owner.result = new WheelchairSpawnResult(dfu.Human, dfu.HumanAddress, dfu.HumanIdCode, dfm,
                                dfd, dfg,
                                dff, dfe,
                                dfi, dfj, dfl,
                                dfn, dfo, dfp,
                                dfq, dfk, dfh, dfs,
                                dfu.OccupantMode,
                                dfu.RiderHumanPath,
                                dfu.Chair, dfu.ChairAddress,
                                dfu.ChairIdCode,
                                dfu.ChairHumanIndex,
                                dfu.ChairHumanPath,
                                dfu.PairNonce,
                                false,
                                true,
                                false);
                            // Clearing dfu stops the finished state machine from holding the
                            // occupant's references.
                            dfu = default(WheelchairOccupantIdentity);
                        }
                        catch
                        {
                            // Any failure inside the inner block undoes cabin isolation through
                            // dfs, which is null when none was started, and rethrows to the outer
                            // handler.
                            owner.bba.TryRestoreWheelchairCabinIsolation(dfs);
                            throw;
                        }
                    }
                    catch (Exception exception)
                    {
                        // State -2 marks the run finished; object references are dropped before
                        // the exception goes to the builder's task.
                        dfa = -2;
                        dfd = null;
                        dfh = null;
                        dfq = null;
                        dfs = null;
                        dfb.SetException(exception);
                        return;
                    }
                    dfa = -2;
                    dfd = null;
                    dfh = null;
                    dfq = null;
                    dfs = null;
                    dfb.SetResult();
                }

                /// <summary>
                /// The builder is given the boxed copy of the state machine so later continuations
                /// resume that copy.
                /// </summary>
                void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
                {
                    dfb.SetStateMachine(stateMachine);
                }
            }
        }
    }
}
