/*
 * Recovers a wheelchair passenger's ride plan and checks it against the live simulator state, and
 * reads the player bus's panel variables for an external display. A plan is taken from
 * wheelchairRidePlanStore first, and otherwise decoded from a token held in the human's
 * Pre_Target_Station. Each candidate is first tested for full currency (occupant, schedule and
 * active GPS route). Failing that, it is tested for exact occupant identity, and a timed grace
 * then decides when the stale plan is quarantined and the station text replaced. The grace lives
 * in three wheelchairSemanticPlan fields shared across calls, and the player vehicle's identity is
 * confirmed by walking raw memory twice through reflected ReadMemory delegates.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using RalmeTo.Services;
namespace RalmeTo
{
	public partial class OmsiHookHandler : IDisposable
	{
		/// <summary>
		/// Found comes only with a plan that passes IsWheelchairRidePlanCurrent. Missing means
		/// there is no usable plan and the caller may build a new one: either nothing was stored
		/// and the station text is not token-like, or a stale plan was cleared by
		/// HandleSemanticallyStaleWheelchairRidePlan. Every other outcome is Invalid, including a
		/// stale plan still inside its grace window.
		/// </summary>
		private WheelchairRidePlanLookupResult TryRecoverWheelchairRidePlan(OmsiHook.OmsiHumanBeingInst human, OmsiHook.OmsiRoadVehicleInst vehicle, in OmsiScheduleKey scheduleKey, out WheelchairRidePlanData plan, WheelchairOccupantMode occupantMode = WheelchairOccupantMode.LegacyCombined, OmsiHook.OmsiHumanBeingInst chair = null, uint chairIdCode = 0u, int chairHumanIndex = -1, string chairHumanPath = "", string riderHumanPath = "", ulong pairNonce = 0uL)
		{
			plan = default(WheelchairRidePlanData);
			WheelchairRidePlanData storedPlan;
			// The store result is kept so that a store Invalid still forces Invalid at the end,
			// even when no token can be decoded.
			WheelchairRidePlanLookupResult storedLookup = wheelchairRidePlanStore.TryLoad(human.IDCode, out storedPlan);
			if (storedLookup == WheelchairRidePlanLookupResult.Found)
			{
				if (IsWheelchairRidePlanCurrent(in storedPlan, human, vehicle, in scheduleKey, occupantMode, chair, chairIdCode, chairHumanIndex, chairHumanPath, riderHumanPath, pairNonce))
				{
					ResetWheelchairSemanticPlanGrace();
					plan = storedPlan;
					return WheelchairRidePlanLookupResult.Found;
				}
				// A plan that is not current and also belongs to a different occupant is rejected
				// at once, with no grace period.
				if (!IsWheelchairRidePlanExactOccupant(in storedPlan, human, vehicle, occupantMode, chair, chairIdCode, chairHumanPath, riderHumanPath, pairNonce))
				{
					ResetWheelchairSemanticPlanGrace();
					return WheelchairRidePlanLookupResult.Invalid;
				}
				// While a mandatory schedule is pending for this human, the stale plan gets no
				// grace, and the timer is cleared so it starts again afterwards.
				if (IsWheelchairMandatorySchedulePendingForHuman(human))
				{
					ResetWheelchairSemanticPlanGrace();
					return WheelchairRidePlanLookupResult.Invalid;
				}
				// The stored plan names the right occupant but its schedule or route no longer
				// matches, so the grace logic decides the outcome.
				return HandleSemanticallyStaleWheelchairRidePlan(human, vehicle, in storedPlan, hasStoredPlan: true);
			}
			string targetStation = null;
			try
			{
				// Reading the property may throw; that is treated the same as having no station
				// text.
				targetStation = human.Pre_Target_Station;
			}
			catch
			{
			}
			if (WheelchairRidePlanToken.TryDecode(targetStation, out var tokenPlan))
			{
				WheelchairRidePlanData adapted = tokenPlan;
				// For Composite the token's chair index is replaced by the live one, and for
				// IntegratedModel its rider path is replaced by the live one. Those fields
				// therefore always match the live arguments in the checks below.
				adapted.ChairHumanIndex = ((occupantMode == WheelchairOccupantMode.Composite) ? chairHumanIndex : tokenPlan.ChairHumanIndex);
				adapted.RiderHumanPath = ((occupantMode == WheelchairOccupantMode.IntegratedModel) ? riderHumanPath : tokenPlan.RiderHumanPath);
				adapted.CapturedAtUtc = DateTimeOffset.UtcNow;
				WheelchairRidePlanData currentPlan = adapted;
				if (IsWheelchairRidePlanCurrent(in currentPlan, human, vehicle, in scheduleKey, occupantMode, chair, chairIdCode, chairHumanIndex, chairHumanPath, riderHumanPath, pairNonce))
				{
					ResetWheelchairSemanticPlanGrace();
					plan = currentPlan;
					// A current plan decoded from the token is persisted. If saving fails the
					// result is Invalid, even though the out plan has already been set.
					if (!wheelchairRidePlanStore.TrySave(in plan))
					{
						return WheelchairRidePlanLookupResult.Invalid;
					}
					return WheelchairRidePlanLookupResult.Found;
				}
				if (IsWheelchairRidePlanExactOccupant(in currentPlan, human, vehicle, occupantMode, chair, chairIdCode, chairHumanPath, riderHumanPath, pairNonce))
				{
					if (IsWheelchairMandatorySchedulePendingForHuman(human))
					{
						ResetWheelchairSemanticPlanGrace();
						return WheelchairRidePlanLookupResult.Invalid;
					}
					// hasStoredPlan is false here, so the grace logic will not try to quarantine
					// anything in the store.
					return HandleSemanticallyStaleWheelchairRidePlan(human, vehicle, in currentPlan, hasStoredPlan: false);
				}
			}
			ResetWheelchairSemanticPlanGrace();
			// Missing needs both a non-Invalid store result and station text that does not look
			// like a token. A token-like string that fails to decode or match yields Invalid.
			if (storedLookup != WheelchairRidePlanLookupResult.Invalid && !WheelchairRidePlanToken.IsTokenCandidate(targetStation))
			{
				return WheelchairRidePlanLookupResult.Missing;
			}
			return WheelchairRidePlanLookupResult.Invalid;
		}

		/// <summary>
		/// Compares only who is riding, not schedule or route. Human, vehicle and mode must match
		/// first. After that, LegacyCombined needs nothing more. IntegratedModel needs a plan with
		/// no chair data, the same rider path and a nonce from 1 to uint.MaxValue. Composite (the
		/// default branch) needs a live chair that is not null and not marked for killing, with the
		/// expected ID and human file, plus matching plan chair fields and a nonzero nonce. Unlike
		/// IsWheelchairRidePlanCurrent, chair indices are not compared.
		/// </summary>
		private static bool IsWheelchairRidePlanExactOccupant(in WheelchairRidePlanData plan, OmsiHook.OmsiHumanBeingInst human, OmsiHook.OmsiRoadVehicleInst vehicle, WheelchairOccupantMode occupantMode, OmsiHook.OmsiHumanBeingInst chair, uint chairIdCode, string chairHumanPath, string riderHumanPath, ulong pairNonce)
		{
			if (plan.HumanIdCode != human.IDCode || plan.VehicleIdCode != vehicle.IDCode || plan.OccupantMode != occupantMode)
			{
				return false;
			}
			switch (occupantMode)
			{
			case WheelchairOccupantMode.LegacyCombined:
				return true;
			case WheelchairOccupantMode.IntegratedModel:
				if (plan.ChairIdCode == 0 && plan.ChairHumanIndex < 0 && string.IsNullOrEmpty(plan.ChairHumanPath) && string.Equals(plan.RiderHumanPath, riderHumanPath, StringComparison.OrdinalIgnoreCase) && plan.PairNonce == pairNonce)
				{
					ulong num = pairNonce;
					// Example: a nonce of 0 or of 0x1_0000_0000 fails this test and returns false;
					// a nonce of 42 passes.
					if (num != 0 && num <= uint.MaxValue)
					{
						return true;
					}
				}
				return false;
			default:
				if (chair != null && !((OmsiHook.OmsiObject)chair).IsNull && !((OmsiHook.OmsiMovingMapObjInst)chair).MarkedForKilling && ((OmsiHook.OmsiComplMapObjInst)chair).IDCode == chairIdCode && IsHumanFile(chair, chairHumanPath) && plan.ChairIdCode == chairIdCode && string.Equals(plan.ChairHumanPath, chairHumanPath, StringComparison.OrdinalIgnoreCase) && string.Equals(plan.RiderHumanPath, riderHumanPath, StringComparison.OrdinalIgnoreCase) && plan.PairNonce == pairNonce)
				{
					return pairNonce != 0;
				}
				return false;
			}
		}

		/// <summary>
		/// Works as a timed grace. The first time a given stale plan is seen, it only records a
		/// timestamp and returns Invalid. Only after WheelchairStalePlanGraceTicks of Stopwatch
		/// time on the same key and generation does it replace the token text, quarantine the
		/// stored plan and return Missing.
		/// </summary>
		private WheelchairRidePlanLookupResult HandleSemanticallyStaleWheelchairRidePlan(OmsiHook.OmsiHumanBeingInst human, OmsiHook.OmsiRoadVehicleInst vehicle, in WheelchairRidePlanData stalePlan, bool hasStoredPlan)
		{
			try
			{
				// If the map is not loaded or cannot be read, the call returns Invalid and the
				// grace state is left untouched.
				OmsiHook.OmsiMap map = omsi.Globals.Map;
				if (map.IsNull || !map.Loaded)
				{
					return WheelchairRidePlanLookupResult.Invalid;
				}
			}
			catch
			{
				return WheelchairRidePlanLookupResult.Invalid;
			}
			if (IsWheelchairMandatorySchedulePendingForHuman(human))
			{
				ResetWheelchairSemanticPlanGrace();
				return WheelchairRidePlanLookupResult.Invalid;
			}
			// The generation is read once and used both for the vehicle check and as part of the
			// grace key, so a vehicle switch restarts the grace.
			int expectedGeneration = Volatile.Read(ref activeVehicleGeneration);
			if (!IsExpectedActiveVehicle(vehicle, stalePlan.VehicleIdCode, expectedGeneration))
			{
				return WheelchairRidePlanLookupResult.Invalid;
			}
			WheelchairRidePlanData stableStalePlan = stalePlan;
			// CapturedAtUtc, and for Composite the chair index, are blanked before serializing. A
			// plan re-decoded from the token on every call gets a fresh timestamp and the live
			// index, so without this its key would change each time and the grace would never
			// elapse.
			stableStalePlan.CapturedAtUtc = default(DateTimeOffset);
			stableStalePlan.ChairHumanIndex = ((stalePlan.OccupantMode == WheelchairOccupantMode.Composite) ? (-1) : stalePlan.ChairHumanIndex);
			string stableStaleKey = JsonConvert.SerializeObject((object)stableStalePlan);
			long now = Stopwatch.GetTimestamp();
			// Any change of generation or key, or a stamp cleared by
			// ResetWheelchairSemanticPlanGrace, restarts the timer and returns Invalid.
			if (wheelchairSemanticPlanGeneration != expectedGeneration || !string.Equals(wheelchairSemanticPlanKey, stableStaleKey, StringComparison.Ordinal) || wheelchairSemanticPlanFirstSeenStamp == 0)
			{
				wheelchairSemanticPlanGeneration = expectedGeneration;
				wheelchairSemanticPlanKey = stableStaleKey;
				wheelchairSemanticPlanFirstSeenStamp = now;
				return WheelchairRidePlanLookupResult.Invalid;
			}
			// Both stamps are raw Stopwatch ticks, so the grace constant must be in Stopwatch
			// ticks as well.
			if (now - wheelchairSemanticPlanFirstSeenStamp < WheelchairStalePlanGraceTicks)
			{
				return WheelchairRidePlanLookupResult.Invalid;
			}
			string currentTargetStation = null;
			try
			{
				currentTargetStation = human.Pre_Target_Station;
			}
			catch
			{
			}
			// If the station still holds token-like text, that text must be dealt with before the
			// plan can be dropped.
			if (WheelchairRidePlanToken.IsTokenCandidate(currentTargetStation))
			{
				if (WheelchairRidePlanToken.TryDecode(currentTargetStation, out var currentTokenPlan))
				{
					// The token now names a different occupant. It is left in place; only a
					// matching stored plan is quarantined and the grace reset, and the result
					// stays Invalid.
					if (!HaveSameWheelchairOccupantIdentity(in currentTokenPlan, in stalePlan))
					{
						if (!hasStoredPlan || !wheelchairRidePlanStore.QuarantineIfMatches(in stalePlan))
						{
							return WheelchairRidePlanLookupResult.Invalid;
						}
						ResetWheelchairSemanticPlanGrace();
						return WheelchairRidePlanLookupResult.Invalid;
					}
				}
				else if (!hasStoredPlan)
				{
					// Token-like text that does not decode, with no stored plan to quarantine,
					// leaves nothing to act on.
					return WheelchairRidePlanLookupResult.Invalid;
				}
				try
				{
					// The value is read back after writing, and if it still looks like a token the
					// write is treated as failed.
					human.Pre_Target_Station = ManagedWheelchairStation;
					if (WheelchairRidePlanToken.IsTokenCandidate(human.Pre_Target_Station))
					{
						return WheelchairRidePlanLookupResult.Invalid;
					}
				}
				catch
				{
					return WheelchairRidePlanLookupResult.Invalid;
				}
			}
			// Quarantine succeeds only if the store still holds this exact plan. If it fails, the
			// grace state is kept and the result is Invalid.
			if (hasStoredPlan && !wheelchairRidePlanStore.QuarantineIfMatches(in stalePlan))
			{
				return WheelchairRidePlanLookupResult.Invalid;
			}
			ResetWheelchairSemanticPlanGrace();
			return WheelchairRidePlanLookupResult.Missing;
		}

		/// <summary>
		/// Compares two plans by occupant only. The IntegratedModel case ignores chair fields and
		/// accepts an empty rider path on either side.
		/// </summary>
		private static bool HaveSameWheelchairOccupantIdentity(in WheelchairRidePlanData left, in WheelchairRidePlanData right)
		{
			if (left.HumanIdCode == right.HumanIdCode && left.VehicleIdCode == right.VehicleIdCode && left.OccupantMode == right.OccupantMode)
			{
				if (left.OccupantMode != WheelchairOccupantMode.LegacyCombined)
				{
					if (left.OccupantMode != WheelchairOccupantMode.IntegratedModel)
					{
						if (left.ChairIdCode == right.ChairIdCode && string.Equals(left.ChairHumanPath, right.ChairHumanPath, StringComparison.OrdinalIgnoreCase) && string.Equals(left.RiderHumanPath, right.RiderHumanPath, StringComparison.OrdinalIgnoreCase) && left.PairNonce == right.PairNonce)
						{
							return left.PairNonce != 0;
						}
						return false;
					}
					// Example: nonces 7 and 7 with rider paths "" and "a.hum" match, while "a.hum"
					// and "A.HUM" also match because the comparison ignores case.
					return left.PairNonce == right.PairNonce && left.PairNonce != 0 && left.PairNonce <= uint.MaxValue && (string.IsNullOrEmpty(left.RiderHumanPath) || string.IsNullOrEmpty(right.RiderHumanPath) || string.Equals(left.RiderHumanPath, right.RiderHumanPath, StringComparison.OrdinalIgnoreCase));
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// Applies the same occupant rule as IsWheelchairRidePlanExactOccupant, but against a
		/// WheelchairTargetContext and without inspecting a live chair object.
		/// </summary>
		private static bool DoesWheelchairRidePlanMatchTargetOccupantIdentity(in WheelchairRidePlanData plan, in WheelchairTargetContext target)
		{
			if (plan.HumanIdCode == target.HumanIdCode && plan.VehicleIdCode == target.VehicleIdCode && plan.OccupantMode == target.OccupantMode)
			{
				if (target.OccupantMode != WheelchairOccupantMode.LegacyCombined)
				{
					if (target.OccupantMode != WheelchairOccupantMode.IntegratedModel)
					{
						if (plan.ChairIdCode == target.ChairIdCode && string.Equals(plan.ChairHumanPath, target.ChairHumanPath, StringComparison.OrdinalIgnoreCase) && string.Equals(plan.RiderHumanPath, target.RiderHumanPath, StringComparison.OrdinalIgnoreCase) && plan.PairNonce == target.PairNonce)
						{
							return target.PairNonce != 0;
						}
						return false;
					}
					if (plan.ChairIdCode == 0 && plan.ChairHumanIndex < 0 && string.IsNullOrEmpty(plan.ChairHumanPath) && string.Equals(plan.RiderHumanPath, target.RiderHumanPath, StringComparison.OrdinalIgnoreCase) && plan.PairNonce == target.PairNonce)
					{
						ulong pairNonce = target.PairNonce;
						if (pairNonce != 0 && pairNonce <= uint.MaxValue)
						{
							return true;
						}
					}
					return false;
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// The zero stamp alone is enough to make the next
		/// HandleSemanticallyStaleWheelchairRidePlan call start a new timer.
		/// </summary>
		private void ResetWheelchairSemanticPlanGrace()
		{
			wheelchairSemanticPlanGeneration = int.MinValue;
			wheelchairSemanticPlanKey = string.Empty;
			wheelchairSemanticPlanFirstSeenStamp = 0L;
		}

		/// <summary>
		/// A plan is current only if its occupant, schedule key and route identity all match, and
		/// its stop indices and exit name still agree with the vehicle's active GPS route.
		/// </summary>
		private static bool IsWheelchairRidePlanCurrent(in WheelchairRidePlanData plan, OmsiHook.OmsiHumanBeingInst human, OmsiHook.OmsiRoadVehicleInst vehicle, in OmsiScheduleKey scheduleKey, WheelchairOccupantMode occupantMode = WheelchairOccupantMode.LegacyCombined, OmsiHook.OmsiHumanBeingInst chair = null, uint chairIdCode = 0u, int chairHumanIndex = -1, string chairHumanPath = "", string riderHumanPath = "", ulong pairNonce = 0uL)
		{
			// Composite also requires the live chair's HBIndex to equal both the argument and the
			// plan's ChairHumanIndex.
			bool mismatch = plan.HumanIdCode != human.IDCode || plan.VehicleIdCode != vehicle.IDCode || plan.ScheduleKey != scheduleKey || plan.OccupantMode != occupantMode || (occupantMode == WheelchairOccupantMode.Composite && (chair == null || ((OmsiHook.OmsiObject)chair).IsNull || ((OmsiHook.OmsiMovingMapObjInst)chair).MarkedForKilling || ((OmsiHook.OmsiComplMapObjInst)chair).IDCode != chairIdCode || chair.HBIndex != chairHumanIndex || !IsHumanFile(chair, chairHumanPath) || plan.ChairIdCode != chairIdCode || plan.ChairHumanIndex != chairHumanIndex || !string.Equals(plan.ChairHumanPath, chairHumanPath, StringComparison.OrdinalIgnoreCase) || !string.Equals(plan.RiderHumanPath, riderHumanPath, StringComparison.OrdinalIgnoreCase) || !(plan.PairNonce == pairNonce)));
			if (!mismatch && occupantMode == WheelchairOccupantMode.IntegratedModel)
			{
				// IntegratedModel forbids every chair argument and requires a nonce from 1 to
				// uint.MaxValue that matches the plan.
				mismatch = chair != null || chairIdCode != 0 || chairHumanIndex >= 0 || !string.IsNullOrEmpty(chairHumanPath) || !string.Equals(plan.RiderHumanPath, riderHumanPath, StringComparison.OrdinalIgnoreCase) || !(plan.PairNonce == pairNonce) || pairNonce > uint.MaxValue || pairNonce == 0;
			}
			// Example with 10 route names: boarding 3 and exit 4 pass; an exit of 10 (past the
			// end) or an exit of 3 (not after boarding) fails.
			if (mismatch || !TryCaptureActiveGpsHofRoute(vehicle, out var route, out var names, out var identity) || plan.RouteIdentity != identity || plan.BoardingRouteStopIndex < 0 || plan.ExitRouteStopIndex <= plan.BoardingRouteStopIndex || plan.ExitRouteStopIndex >= names.Length || plan.ExitStopIndex < 0 || plan.ExitStopIndex >= route.Busstops.Length || string.IsNullOrWhiteSpace(plan.ExitStopName))
			{
				return false;
			}
			// Both the route's stop name at the exit index and the bus stop ident at ExitStopIndex
			// must equal ExitStopName exactly, with case significant.
			if (string.Equals(names[plan.ExitRouteStopIndex], plan.ExitStopName, StringComparison.Ordinal))
			{
				return string.Equals(route.Busstops[plan.ExitStopIndex].ident, plan.ExitStopName, StringComparison.Ordinal);
			}
			return false;
		}

		/// <summary>
		/// routeStopIndex is the exit stop, and boarding is taken as the stop before it. Example: 5
		/// gives boarding 4 and exit 5. Index 0 is rejected because it has no earlier stop.
		/// </summary>
		private static bool TryCreateCurrentWheelchairExitPlan(OmsiHook.OmsiRoadVehicleInst vehicle, int routeStopIndex, out int boardingRouteStopIndex, out GpsHofRouteIdentity routeIdentity, out int exitRouteStopIndex, out int exitStopIndex, out string exitStopName)
		{
			boardingRouteStopIndex = -1;
			routeIdentity = default(GpsHofRouteIdentity);
			exitRouteStopIndex = -1;
			exitStopIndex = -1;
			exitStopName = string.Empty;
			if (routeStopIndex <= 0 || !TryCaptureActiveGpsHofRoute(vehicle, out var route, out var names, out routeIdentity) || routeStopIndex >= names.Length)
			{
				return false;
			}
			exitStopName = names[routeStopIndex] ?? string.Empty;
			if (string.IsNullOrWhiteSpace(exitStopName))
			{
				return false;
			}
			OmsiHook.OmsiHofFISBusstop[] busstops = route.Busstops;
			// The first bus stop whose ident matches wins, so duplicate idents resolve to the
			// earliest one.
			for (int i = 0; i < busstops.Length; i++)
			{
				OmsiHook.OmsiHofFISBusstop stop = busstops[i];
				if (string.Equals(stop.ident, exitStopName, StringComparison.Ordinal))
				{
					exitStopIndex = i;
					break;
				}
			}
			if (exitStopIndex < 0)
			{
				return false;
			}
			boardingRouteStopIndex = routeStopIndex - 1;
			exitRouteStopIndex = routeStopIndex;
			return true;
		}

		/// <summary>
		/// Stamps the plan with the current UTC time; the result is whatever TrySave reports.
		/// </summary>
		private bool SaveWheelchairRidePlan(OmsiHook.OmsiHumanBeingInst human, OmsiHook.OmsiRoadVehicleInst vehicle, in OmsiScheduleKey scheduleKey, in GpsHofRouteIdentity routeIdentity, int boardingRouteStopIndex, int exitRouteStopIndex, int exitStopIndex, string exitStopName, WheelchairOccupantMode occupantMode = WheelchairOccupantMode.LegacyCombined, uint chairIdCode = 0u, int chairHumanIndex = -1, string chairHumanPath = "", string riderHumanPath = "", ulong pairNonce = 0uL)
		{
			WheelchairRidePlanStore wheelchairRidePlanStore = this.wheelchairRidePlanStore;
			WheelchairRidePlanData plan = new WheelchairRidePlanData(human.IDCode, vehicle.IDCode, scheduleKey, routeIdentity, boardingRouteStopIndex, exitRouteStopIndex, exitStopIndex, exitStopName, DateTimeOffset.UtcNow, occupantMode, chairIdCode, chairHumanIndex, chairHumanPath, riderHumanPath, pairNonce);
			return wheelchairRidePlanStore.TrySave(in plan);
		}

		/// <summary>
		/// A generation that changed since the caller read it fails the check before any memory is
		/// read.
		/// </summary>
		private bool IsExpectedActiveVehicle(OmsiHook.OmsiRoadVehicleInst expectedVehicle, uint expectedVehicleIdCode, int expectedGeneration)
		{
			if (expectedGeneration == Volatile.Read(ref activeVehicleGeneration))
			{
				return IsCurrentPlayerVehicleInstance(expectedVehicle, expectedVehicleIdCode);
			}
			return false;
		}

		/// <summary>
		/// Requires the player vehicle's native address to equal the expected object's address, its
		/// ID to equal the expected ID, and the vehicle not to be marked for killing. An ID of 0
		/// never matches.
		/// </summary>
		internal bool IsCurrentPlayerVehicleInstance(OmsiHook.OmsiRoadVehicleInst expectedVehicle, uint expectedVehicleIdCode)
		{
			if (expectedVehicleIdCode == 0 || !TryGetObjectAddress(expectedVehicle, out var expectedAddress) || !TryReadPlayerVehicleIdentity(out var playerIndex, out var playerVehicleAddress, out var playerVehicleIdCode, out var playerMarkedForKilling))
			{
				return false;
			}
			if (!playerMarkedForKilling && playerVehicleAddress == expectedAddress)
			{
				return playerVehicleIdCode == expectedVehicleIdCode;
			}
			return false;
		}

		/// <summary>
		/// Follows a pointer chain from fixed addresses to the player's vehicle slot, then walks
		/// the same chain a second time and requires identical results, so a chain that changed
		/// between the two walks is rejected.
		/// </summary>
		private bool TryReadPlayerVehicleIdentity(out int playerIndex, out int vehicleAddress, out uint vehicleIdCode, out bool markedForKilling)
		{
			playerIndex = -1;
			vehicleAddress = 0;
			vehicleIdCode = 0u;
			// markedForKilling defaults to true, so every early failure also reads as a killed
			// vehicle.
			markedForKilling = true;
			try
			{
				object memory = OmsiObjectMemoryProperty?.GetValue(omsi.Globals);
				if (memory == null || !EnsureRawMemoryReaders(memory))
				{
					return false;
				}
				playerIndex = readInt32(8787776);
				if (playerIndex < 0)
				{
					return false;
				}
				int vehicleTypes = readInt32(8787208);
				if (vehicleTypes == 0)
				{
					return false;
				}
				int templateArray = readInt32(vehicleTypes + 40);
				if (templateArray == 0)
				{
					return false;
				}
				int vehicleArray = readInt32(templateArray + 4);
				int vehicleCount = readInt32(templateArray + 8);
				// The vehicle count must be between 0 and 16384, and the player index must be
				// below it, before the array is indexed.
				if (vehicleArray == 0 || vehicleCount < 0 || vehicleCount > 16384 || playerIndex >= vehicleCount)
				{
					return false;
				}
				vehicleAddress = readInt32(vehicleArray + playerIndex * 4);
				if (!IsPlausibleNativePointer(vehicleAddress))
				{
					return false;
				}
				vehicleIdCode = readUInt32(vehicleAddress + 484);
				if (vehicleIdCode == 0)
				{
					return false;
				}
				markedForKilling = readBoolean(vehicleAddress + 604);
				// Returns true with markedForKilling set, so callers receive the identity but
				// IsCurrentPlayerVehicleInstance still rejects it.
				if (markedForKilling)
				{
					return true;
				}
				int repeatedPlayerIndex = readInt32(8787776);
				int repeatedVehicleTypes = readInt32(8787208);
				if (repeatedPlayerIndex != playerIndex || repeatedVehicleTypes == 0)
				{
					return false;
				}
				int repeatedTemplateArray = readInt32(repeatedVehicleTypes + 40);
				if (repeatedTemplateArray == 0)
				{
					return false;
				}
				int repeatedVehicleArray = readInt32(repeatedTemplateArray + 4);
				int repeatedVehicleCount = readInt32(repeatedTemplateArray + 8);
				if (repeatedVehicleArray == 0 || repeatedVehicleCount < 0 || repeatedVehicleCount > 16384 || repeatedPlayerIndex >= repeatedVehicleCount || readInt32(repeatedVehicleArray + repeatedPlayerIndex * 4) != vehicleAddress || readUInt32(vehicleAddress + 484) != vehicleIdCode || readBoolean(vehicleAddress + 604))
				{
					return false;
				}
				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Delegates are cached per memory object and rebuilt only when that object changes. They
		/// are bound to the generic ReadMemory method that takes a single int parameter, closed
		/// over int, uint and bool.
		/// </summary>
		private bool EnsureRawMemoryReaders(object memory)
		{
			if (rawMemoryOwner == memory && readInt32 != null && readUInt32 != null && readBoolean != null)
			{
				return true;
			}
			MethodInfo readMemory = memory.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).FirstOrDefault((MethodInfo method) => method.Name == "ReadMemory" && method.IsGenericMethodDefinition && method.GetParameters().Length == 1 && method.GetParameters()[0].ParameterType == typeof(int));
			if (readMemory == null)
			{
				return false;
			}
			readInt32 = (Func<int, int>)readMemory.MakeGenericMethod(typeof(int)).CreateDelegate(typeof(Func<int, int>), memory);
			readUInt32 = (Func<int, uint>)readMemory.MakeGenericMethod(typeof(uint)).CreateDelegate(typeof(Func<int, uint>), memory);
			readBoolean = (Func<int, bool>)readMemory.MakeGenericMethod(typeof(bool)).CreateDelegate(typeof(Func<int, bool>), memory);
			rawMemoryOwner = memory;
			return true;
		}

		/// <summary>
		/// Runs under accessGate, so captures are serialized with other gated work. It returns null
		/// when there is no player vehicle or the identity check fails, and on any exception except
		/// cancellation while waiting on the gate. It also writes target-index variables through
		/// SynchronizeInternalTarget.
		/// </summary>
		internal async Task<ExternalPanelContentState?> CaptureExternalPanelContentAsync(CancellationToken cancellationToken)
		{
			await accessGate.WaitAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
			try
			{
				ObjectDisposedException.ThrowIf(disposed, this);
				OmsiHook.OmsiRoadVehicleInst vehicle = GetPlayerVehicleInstance();
				if (vehicle == null)
				{
					return null;
				}
				uint vehicleIdCode = vehicle.IDCode;
				if (vehicleIdCode == 0 || !IsCurrentPlayerVehicleInstance(vehicle, vehicleIdCode))
				{
					return null;
				}
				// The names are tried in order and the first non-empty trimmed string wins; the
				// side text uses the same sources as the front in a different order.
				string lineRaw = FirstPanelString(vehicle, "SetLineTo", "Matrix_NrL1", "Matrix_Nr");
				string targetFrontRaw = FirstPanelString(vehicle, "IBIS_terminus_namelcd", "IBIS_terminus_name2", "Matrix_TerminusL1");
				string targetLine2Raw = FirstPanelString(vehicle, "Matrix_TerminusL2");
				string targetSideRaw = FirstPanelString(vehicle, "IBIS_terminus_name2", "IBIS_terminus_namelcd", "Matrix_TerminusL1");
				SynchronizeInternalTarget(vehicle, targetFrontRaw, targetSideRaw);
				int requestedSide = ParsePanelInteger(FirstPanelString(vehicle, "Matrix_side_newline"));
				int rawLineNumber = ReadRoundedPanelInteger(vehicle, "mpc_linka", "kmenovalinka", "IBIS_Linie");
				// Example: an empty line string with mpc_linka at 12.0 gives lineRaw "12".
				if (lineRaw.Length == 0 && rawLineNumber > 0)
				{
					lineRaw = rawLineNumber.ToString(CultureInfo.InvariantCulture);
				}
				bool noStopsOnReverseSide = TryReadPanelFlag(vehicle, "Matrix_NoStnSide");
				string[] nextStopRaw = new string[5]
				{
					FirstPanelString(vehicle, "IBIS_lcd_nextstop"),
					FirstPanelString(vehicle, "IBIS_lcd_stop1"),
					FirstPanelString(vehicle, "IBIS_lcd_stop2"),
					FirstPanelString(vehicle, "IBIS_lcd_stop3"),
					FirstPanelString(vehicle, "IBIS_lcd_stop4")
				};
				bool powerOn = true;
				// Matrix_Power is consulted only when every text field is empty; otherwise power
				// is assumed on. A value above 0.5 counts as on.
				if (lineRaw.Length == 0 && targetFrontRaw.Length == 0 && targetLine2Raw.Length == 0 && targetSideRaw.Length == 0 && !nextStopRaw.Any((string stop) => stop.Length > 0) && TryReadPanelVariable(vehicle, "Matrix_Power", out var matrixPower))
				{
					powerOn = matrixPower > 0.5f;
				}
				return new ExternalPanelContentState(lineRaw, rawLineNumber, targetFrontRaw, targetLine2Raw, targetSideRaw, requestedSide, nextStopRaw, TryReadPanelFlag(vehicle, "Matrix_FullFront"), TryReadPanelFlag(vehicle, "Matrix_FullSide"), noStopsOnReverseSide, powerOn, TryReadPanelFlag(vehicle, "Matrix_Invert"), TryReadPanelFlag(vehicle, "Matrix_NrInvert"), TryReadPanelFlag(vehicle, "Matrix_L1Invert"), TryReadPanelFlag(vehicle, "Matrix_L2Invert"), TryReadPanelFlag(vehicle, "Matrix_L1SInvert"), TryReadPanelFlag(vehicle, "Matrix_L2SInvert"), TryReadPanelFlag(vehicle, "Matrix_SideInvert"));
			}
			catch (Exception)
			{
				return null;
			}
			finally
			{
				accessGate.Release();
			}
		}

		/// <summary>
		/// The line number is RouteCode divided by 100. Example: RouteCode 14302 gives line "143",
		/// while RouteCode 99 gives 0 and is rejected.
		/// </summary>
		internal static bool TryCaptureGpsRouteKey(OmsiHook.OmsiRoadVehicleInst vehicle, out string routeKey)
		{
			routeKey = string.Empty;
			try
			{
				if (vehicle == null || vehicle.IsNull || !TryCaptureActiveGpsHofRoute(vehicle, out _, out _, out var identity))
				{
					return false;
				}
				int lineNumber = identity.RouteCode / 100;
				if (lineNumber <= 0)
				{
					return false;
				}
				return GpsAnnouncementStore.TryBuildLegacyHofRouteKey(identity.RouteCode, lineNumber.ToString(CultureInfo.InvariantCulture), out routeKey);
			}
			catch
			{
				routeKey = string.Empty;
				return false;
			}
		}

		/// <summary>
		/// Copies IBIS_TerminusIndex into three other variables only when it is positive and within
		/// 0.01 of an integer. Example: 7.004 writes 7, while 7.3 writes nothing.
		/// </summary>
		private static void SynchronizeInternalTarget(OmsiHook.OmsiRoadVehicleInst vehicle, string frontLine1, string sideDestination)
		{
			if (string.IsNullOrWhiteSpace(frontLine1) && string.IsNullOrWhiteSpace(sideDestination))
			{
				return;
			}
			float rawIndex;
			float roundedIndex;
			int targetIndex;
			if (TryReadPanelVariable(vehicle, "IBIS_TerminusIndex", out rawIndex) && !float.IsNaN(rawIndex) && !float.IsInfinity(rawIndex))
			{
				roundedIndex = MathF.Round(rawIndex);
				targetIndex = (int)roundedIndex;
				if (targetIndex > 0 && MathF.Abs(rawIndex - roundedIndex) <= 0.01f)
				{
					SynchronizeTargetVariable(vehicle, "AI_target_index", targetIndex);
					SynchronizeTargetVariable(vehicle, "Matrix_TerminusIndex", targetIndex);
					SynchronizeTargetVariable(vehicle, "target_index_int", targetIndex);
				}
			}
		}

		/// <summary>
		/// Writes only when the current value differs by more than 0.01; any read or write failure
		/// is ignored.
		/// </summary>
		private static void SynchronizeTargetVariable(OmsiHook.OmsiRoadVehicleInst vehicle, string name, int targetIndex)
		{
			try
			{
				if (MathF.Abs(vehicle.GetVariable(name) - (float)targetIndex) > 0.01f)
				{
					vehicle.SetVariable(name, targetIndex);
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Returns the first variable whose trimmed value is non-empty. Names that throw are
		/// skipped, and the result is empty when none has a value.
		/// </summary>
		private static string FirstPanelString(OmsiHook.OmsiRoadVehicleInst vehicle, params string[] names)
		{
			foreach (string name in names)
			{
				try
				{
					string value = vehicle.GetStringVariable(name)?.Trim();
					if (!string.IsNullOrEmpty(value))
					{
						return value;
					}
				}
				catch
				{
				}
			}
			return string.Empty;
		}

		/// <summary>
		/// An unparsable value returns 0, which cannot be told apart from a genuine "0".
		/// </summary>
		private static int ParsePanelInteger(string value)
		{
			if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
			{
				return 0;
			}
			return parsed;
		}

		/// <summary>
		/// Returns the first strictly positive value, rounded; zero or negative values fall through
		/// to the next name.
		/// </summary>
		private static int ReadRoundedPanelInteger(OmsiHook.OmsiRoadVehicleInst vehicle, params string[] names)
		{
			foreach (string name in names)
			{
				float value;
				if (TryReadPanelVariable(vehicle, name, out value) && value > 0f)
				{
					return (int)MathF.Round(value);
				}
			}
			return 0;
		}

		private static bool TryReadPanelFlag(OmsiHook.OmsiRoadVehicleInst vehicle, string name)
		{
			float value;
			if (TryReadPanelVariable(vehicle, name, out value))
			{
				return value > 0.5f;
			}
			return false;
		}

		/// <summary>
		/// NaN and infinity count as failure, although value still holds the raw reading.
		/// </summary>
		private static bool TryReadPanelVariable(OmsiHook.OmsiRoadVehicleInst vehicle, string name, out float value)
		{
			try
			{
				value = vehicle.GetVariable(name);
				return !float.IsNaN(value) && !float.IsInfinity(value);
			}
			catch
			{
				value = 0f;
				return false;
			}
		}

		/// <summary>
		/// The address is read by reflection; anything that is not an int, or is below the
		/// plausibility threshold, fails.
		/// </summary>
		private static bool TryGetObjectAddress(OmsiHook.OmsiObject obj, out int address)
		{
			address = 0;
			try
			{
				if (obj.IsNull || OmsiObjectAddressProperty == null)
				{
					return false;
				}
				object value = OmsiObjectAddressProperty.GetValue(obj);
				address = ((value is int num) ? num : 0);
				return IsPlausibleNativePointer(address);
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// The cast to uint means that values below 65536 are rejected, while negative ints become
		/// large and pass.
		/// </summary>
		private static bool IsPlausibleNativePointer(int address)
		{
			return (uint)address >= 65536u;
		}

		/// <summary>
		/// Clearing happens under playerVehicleCacheSync so it cannot interleave with other holders
		/// of that lock.
		/// </summary>
		private void InvalidatePlayerVehicleCache()
		{
			lock (playerVehicleCacheSync)
			{
				ClearPlayerVehicleCacheCore();
			}
		}
	}
}
