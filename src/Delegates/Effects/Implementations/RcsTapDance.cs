/*
 * Makes the active vessel's RCS thrusters fire in short random bursts for a timed effect. Start
 * requires at least one ModuleRCS, saves the RCS group state, registers a cleanup that restores it
 * and switches RCS on. Tick alternates a 0.2 second puff with a random X, Y and Z translation and
 * a 0.35 second gap with zero translation. Stop runs the cleanup and clears the vessel.
 */
using System;


using ConnectorLib.JSON;

using UnityEngine;



namespace PriroTia.Delegates.Effects.Implementations;



[Effect("rcsdance", 10, "rcsdance", "jebtakescontrol")]

public class RcsTapDance : Effect

{

    private const string CLEANUP_KEY = "rcs_tap_dance";

    /// <summary>
    /// Length of each burst in seconds.
    /// </summary>
    private const float PUFF_SECONDS = 0.2f;

    /// <summary>
    /// Length of each quiet spell between bursts in seconds.
    /// </summary>
    private const float GAP_SECONDS = 0.35f;



    private Vessel m_vessel;

    private bool m_priorRcs;

    private float m_phaseTimer;

    private bool m_puffing;

    private float m_x;

    private float m_y;

    private float m_z;



    public RcsTapDance(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }



    public override EffectResponse Start(EffectRequest request)

    {

        try

        {

            m_vessel = KSP.ActiveVessel;

            if (m_vessel == null)

            {

                return EffectResponse.Retry(request.id, "Only available while flying a vessel.");

            }



            if (m_vessel.FindPartModulesImplementing<ModuleRCS>().Count == 0)

            {

                // Cleared so Tick stays idle after this refused start.
                m_vessel = null;

                return EffectResponse.Retry(request.id, "This vessel has no RCS thrusters.");

            }



            m_priorRcs = m_vessel.ActionGroups[KSPActionGroup.RCS];

            Vessel captured = m_vessel;

            EffectCleanup.Register(CLEANUP_KEY, () =>

            {

                if (captured != null)

                {

                    captured.ActionGroups.SetGroup(KSPActionGroup.RCS, m_priorRcs);

                }

            });



            m_vessel.ActionGroups.SetGroup(KSPActionGroup.RCS, true);



            m_puffing = false;

            // With the timer at zero and m_puffing false, the first Tick flips straight into a
            // puff.
            m_phaseTimer = 0f;



            Mod.ShowGameUiMessage("The RCS thrusters are doing a tap dance.");



            return new EffectResponse(request.id, EffectStatus.Success);

        }

        catch (System.Exception ex)

        {

            Mod.Logger.LogError($"rcsdance failed: {ex}");

            return EffectResponse.Retry(request.id, "The thrusters have two left feet. Try again.");

        }

    }



    public override EffectResponse Tick(EffectRequest request)

    {

        if (m_vessel == null)

        {

            return null;

        }



        m_phaseTimer -= PriroTiaMod.DeltaTime;

        if (m_phaseTimer <= 0f)

        {

            // Phases cycle every 0.55 seconds; the timer is reset rather than topped up, so time
            // overshooting zero is dropped.
            m_puffing = !m_puffing;

            m_phaseTimer = m_puffing ? PUFF_SECONDS : GAP_SECONDS;

            if (m_puffing)

            {

                // A new random direction is drawn only when a puff begins and is held for the
                // whole burst.
                m_x = UnityEngine.Random.Range(-1f, 1f);

                m_y = UnityEngine.Random.Range(-1f, 1f);

                m_z = UnityEngine.Random.Range(-1f, 1f);

            }

        }



        FlightCtrlState state = m_vessel.ctrlState;

        // During a gap all three axes are zeroed, which gives the burst its stop-start rhythm.
        state.X = m_puffing ? m_x : 0f;

        state.Y = m_puffing ? m_y : 0f;

        state.Z = m_puffing ? m_z : 0f;



        return null;

    }



    public override EffectResponse Stop(EffectRequest request)

    {

        EffectCleanup.Complete(CLEANUP_KEY);

        m_vessel = null;

        return EffectResponse.Finished(request.id);

    }

}
