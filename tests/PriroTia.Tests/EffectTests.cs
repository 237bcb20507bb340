using System.Linq;
using KSP.UI.Screens;
using UnityEngine;
using Xunit;

namespace PriroTia.Tests
{
	/// <summary>Each of the 30 effects, requested through the app stand-in, in the KSPGame world.</summary>
	public class EffectTests
	{
		/// <summary>
		/// Every resource amount in part order then resource order, so whole-vessel states compare
		/// as one array.
		/// </summary>
		private static double[] Amounts(Session s) =>
			s.World.Vessel.parts.SelectMany(p => p.Resources).Select(r => r.amount).ToArray();

		[Fact]
		public void FundingCutTakesAFifthAboveItsFloor()
		{
			using var s = new Session();
			// Four fifths of the starting funds are left, which is 40000 here.
			s.Expect("Success", "fundingcut");
			Assert.Equal(40000, Funding.Instance.Funds);
			// 999 funds sits below the cut's floor, so the request comes back Retry and nothing is
			// taken.
			Funding.Instance.Funds = 999;
			Assert.Equal("The program is too broke to cut.", s.Expect("Retry", "fundingcut"));
		}

		[Fact]
		public void BailoutAddsFunds()
		{
			using var s = new Session();
			s.Expect("Success", "bailout");
			Assert.Equal(60000, Funding.Instance.Funds);
		}

		[Fact]
		public void ResearchGrantAddsScience()
		{
			using var s = new Session();
			s.Expect("Success", "researchgrant");
			Assert.Equal(150f, ResearchAndDevelopment.Instance.Science);
		}

		[Fact]
		public void NoCrashDamageIsOnWhileItRuns()
		{
			using var s = new Session();
			var answer = s.Start("nocrashdamage", 30000);
			Assert.True(CheatOptions.NoCrashDamage);
			s.Finish(answer);
			Assert.False(CheatOptions.NoCrashDamage);
		}

		[Fact]
		public void InfiniteFuelIsOnWhileItRuns()
		{
			using var s = new Session();
			var answer = s.Start("infinitefuel", 90000);
			Assert.True(CheatOptions.InfinitePropellant);
			s.Finish(answer);
			Assert.False(CheatOptions.InfinitePropellant);
		}

		[Fact]
		public void SpinVesselTwistsTheVessel()
		{
			using var s = new Session();
			var answer = s.Start("spinvessel", 10000);
			s.Finish(answer);
			// Read after the effect ends, so the torque it applied must still be on the pod's
			// body.
			Assert.NotEqual(0f, s.World.Pod.rb.torque.x);
		}

		[Fact]
		public void TimeWarpWarpsUntilItEnds()
		{
			using var s = new Session();
			var answer = s.Start("timewarp", 10000);
			// Any warp rate from 1 to 3 passes; 0 means no warp.
			Assert.InRange(TimeWarp.CurrentRateIndex, 1, 3);
			s.Finish(answer);
			Assert.Equal(0, TimeWarp.CurrentRateIndex);
		}

		[Fact]
		public void ReverseGravityFlipsGravity()
		{
			using var s = new Session();
			var answer = s.Start("reversegravity", 15000);
			Assert.Equal(-1.0, PhysicsGlobals.GraviticForceMultiplier);
			s.Finish(answer);
			Assert.Equal(1.0, PhysicsGlobals.GraviticForceMultiplier);
		}

		[Fact]
		public void GravityNeedsFlight()
		{
			using var s = new Session();
			s.Do("scene editor");
			// The scene gate for gravity comes back Retry, not Unavailable, since flying again
			// later can succeed.
			Assert.Equal("Only available while flying a vessel.", s.Expect("Retry", "lowgravity"));
		}

		[Fact]
		public void IncomingAsteroidIsNamedAfterTheViewer()
		{
			using var s = new Session();
			// A 42-character name comes back as its first 38 characters, so the cut falls before
			// the two spaces and "yz".
			s.Expect("Success", "viewasteroid", new string('x', 38) + "  yz");
			var asteroid = FlightGlobals.Vessels.Last();
			Assert.Equal(new string('x', 38), asteroid.vesselName);
			Assert.Equal(asteroid.vesselName, asteroid.FindPartModuleImplementing<ModuleAsteroid>().AsteroidName);
			Assert.Equal(DiscoveryLevels.Unowned, asteroid.DiscoveryInfo.Level);
		}

		[Fact]
		public void JebTakesControlUntilItEnds()
		{
			using var s = new Session();
			var answer = s.Start("jebtakescontrol", 15000);
			// Control is taken in the frame update, so one frame must run before SAS and throttle
			// change.
			s.Host.Frame();
			Assert.False(s.World.Vessel.ActionGroups[KSPActionGroup.SAS]);
			Assert.Equal(1f, s.World.Vessel.ctrlState.mainThrottle);
			s.Finish(answer);
			Assert.True(s.World.Vessel.ActionGroups[KSPActionGroup.SAS]);
		}

		[Fact]
		public void RandomPartSizeRescalesEditorParts()
		{
			using var s = new Session();
			// The session starts in flight, so the first request is refused.
			Assert.Equal("Only available in the VAB or SPH.", s.Expect("Retry", "randompartsize"));
			s.Do("scene editor");
			s.Expect("Success", "randompartsize");
			// A scale of 1 on x would mean the part kept its size.
			Assert.Contains(s.World.EditorShip.parts, p => p.transform.localScale.x != 1f);
		}

		[Fact]
		public void RandomAttachAnglesTiltsEditorParts()
		{
			using var s = new Session();
			s.Do("scene editor");
			s.Expect("Success", "randpartattachangles");
			// A w of 1 is the identity rotation, so any other value means the part was tilted.
			Assert.Contains(s.World.EditorShip.parts, p => p.transform.localRotation.w != 1f);
		}

		[Fact]
		public void SpacewalkPutsANewKerbalOutside()
		{
			using var s = new Session();
			s.Expect("Success", "spacewalk");
			var eva = FlightGlobals.Vessels.Single(v => v.isEVA);
			Assert.Equal("Alice Kerman", eva.parts[0].protoModuleCrew.Single().name);
			Assert.Contains(HighLogic.CurrentGame.CrewRoster, c => c.name == "Alice Kerman");
		}

		[Fact]
		public void StowawayTakesAFreeSeat()
		{
			using var s = new Session();
			s.Expect("Success", "stowaway");
			Assert.Contains(s.World.Pod.protoModuleCrew, c => c.name == "Alice Kerman");
			// Alice filled the only free seat, so Bob is refused.
			Assert.Equal("No free seats on the active vessel.", s.Expect("Retry", "stowaway", "Bob"));
		}

		[Fact]
		public void RecruitViewerJoinsTheRosterOnce()
		{
			using var s = new Session();
			// An all-blank name gives "Viewer Kerman"; the 26-character name keeps its first 24
			// characters.
			s.Expect("Success", "recruitviewer", new string(' ', 30));
			s.Expect("Success", "recruitviewer", new string('a', 24) + "bc");
			Assert.Contains(HighLogic.CurrentGame.CrewRoster, c => c.name == "Viewer Kerman" && c.type == ProtoCrewMember.KerbalType.Applicant);
			Assert.Contains(HighLogic.CurrentGame.CrewRoster, c => c.name == new string('a', 24) + " Kerman");
			// The roster refuses a name it already holds.
			s.Expect("Retry", "recruitviewer", new string(' ', 30));
		}

		[Fact]
		public void RcsDanceFiresTheThrusters()
		{
			using var s = new Session();
			var answer = s.Start("rcsdance", 10000);
			Assert.True(s.World.Vessel.ActionGroups[KSPActionGroup.RCS]);
			// The thrust pattern changes frame by frame and may start at zero, so frames run until
			// X moves.
			s.Until(() => s.World.Vessel.ctrlState.X != 0f);
			s.Finish(answer);
			Assert.False(s.World.Vessel.ActionGroups[KSPActionGroup.RCS]);
		}

		[Fact]
		public void RandomFuelShufflesFuelOnly()
		{
			using var s = new Session();
			s.Expect("Success", "randomfuel");
			Assert.NotEqual(180, s.World.Tank.Resources.First().amount);
			// The battery keeps its 100 charge; only fuel is shuffled.
			Assert.Equal(100, s.World.Battery.Resources.First().amount);
		}

		[Fact]
		public void FillTanksFillsEveryResource()
		{
			using var s = new Session();
			s.Expect("Success", "filltanks");
			Assert.All(s.World.Vessel.parts.SelectMany(p => p.Resources), r => Assert.Equal(r.maxAmount, r.amount));
		}

		[Fact]
		public void BlackoutDrainsTheBatteries()
		{
			using var s = new Session();
			s.Expect("Success", "blackout");
			// Both batteries drop to 0 and the 180 and 220 fuel amounts are left alone.
			Assert.Equal(new double[] { 0, 180, 220, 0 }, Amounts(s));
		}

		[Fact]
		public void ExplodeRandomPartSparesThePod()
		{
			using var s = new Session();
			s.Expect("Success", "exploderandpart");
			// One part is gone from the vessel, and the pod is not the one removed.
			Assert.Equal(5, s.World.Vessel.parts.Count);
			Assert.Contains(s.World.Pod, s.World.Vessel.parts);
		}

		[Fact]
		public void ForceStageFiresTheNextStage()
		{
			using var s = new Session();
			s.Expect("Success", "forcestage");
			Assert.Equal(1, StageManager.CurrentStage);
		}

		[Fact]
		public void DeployChutesSkipsShieldedChutes()
		{
			using var s = new Session();
			s.World.Chute.ShieldedFromAirstream = true;
			Assert.StartsWith("The chutes are shielded", s.Expect("Retry", "deploychutes"));
			s.World.Chute.ShieldedFromAirstream = false;
			s.Expect("Success", "deploychutes");
			Assert.Equal(ModuleParachute.deploymentStates.DEPLOYED, s.World.Chute.FindModuleImplementing<ModuleParachute>().deploymentState);
		}

		[Fact]
		public void CutChutesCutsOnlyOpenChutes()
		{
			using var s = new Session();
			Assert.Equal("No deployed parachutes to cut.", s.Expect("Retry", "cutchutes"));
			s.Expect("Success", "deploychutes");
			s.Expect("Success", "cutchutes");
			Assert.Equal(ModuleParachute.deploymentStates.CUT, s.World.Chute.FindModuleImplementing<ModuleParachute>().deploymentState);
		}

		[Fact]
		public void ForceEvaSendsACrewMemberOut()
		{
			using var s = new Session();
			s.Expect("Success", "forceeva");
			// One crew member leaves, so one stays aboard.
			Assert.Equal(1, s.World.Vessel.GetCrewCount());
			Assert.Single(FlightGlobals.Vessels, v => v.isEVA);
		}

		[Fact]
		public void ChangeKerbalColorRepaintsKerbalsOutside()
		{
			using var s = new Session();
			Assert.Equal("No kerbals are out on EVA right now.", s.Expect("Retry", "changekerbalcolor"));
			s.Expect("Success", "forceeva");
			s.Expect("Success", "changekerbalcolor");
			var suit = Object.FindObjectsOfType<KerbalEVA>().Single().bodyMesh;
			Assert.NotNull(suit.material.GetTexture("_MainTex"));
			// One colour per UV, so the colours and UVs keep the same count.
			Assert.Equal(suit.sharedMesh.uv.Length, suit.sharedMesh.colors.Length);
		}

		[Fact]
		public void RenameVesselUsesTheViewersName()
		{
			using var s = new Session();
			s.Expect("Success", "renamevessel", "Alice");
			Assert.Equal("Alice", s.World.Vessel.vesselName);
			s.Expect("Success", "renamevessel", new string(' ', 50));
			// A name with nothing but blanks is replaced by "The Crowd".
			Assert.Equal("The Crowd", s.World.Vessel.vesselName);
		}

		[Fact]
		public void SolarFlareKnocksOutSystemsUntilItEnds()
		{
			using var s = new Session();
			var before = Amounts(s);
			var answer = s.Start("solarflare", 30000);
			// While the flare runs, the batteries are empty just as after a blackout.
			Assert.Equal(new double[] { 0, 180, 220, 0 }, Amounts(s));
			Assert.All(s.World.Vessel.FindPartModulesImplementing<ModuleSAS>(), m => Assert.False(m.isEnabled));
			Assert.False(s.World.Rcs.FindModuleImplementing<ModuleRCS>().rcsEnabled);
			s.Finish(answer);
			// Ending the flare puts every amount back as it was before.
			Assert.Equal(before, Amounts(s));
			Assert.True(s.World.Rcs.FindModuleImplementing<ModuleRCS>().rcsEnabled);
		}

		[Fact]
		public void KrakenShakesTheVessel()
		{
			using var s = new Session();
			var answer = s.Start("kraken", 10000);
			// Shaking is applied per frame, so no torque shows until a frame has run.
			s.Host.Frame();
			Assert.NotEqual(0f, s.World.Pod.rb.torque.y);
			s.Finish(answer);
		}

		[Fact]
		public void ThrottleGremlinsScrambleThrustUntilTheyLeave()
		{
			using var s = new Session();
			var engine = s.World.Engine.FindModuleImplementing<ModuleEngines>();
			var answer = s.Start("randthrust", 15000);
			Assert.NotEqual(100f, engine.thrustPercentage);
			s.Finish(answer);
			Assert.Equal(100f, engine.thrustPercentage);
		}
	}
}
