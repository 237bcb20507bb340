/*
 * Hands the active vessel's controls to random inputs for the length of a timed effect. Start
 * records the SAS state and main throttle, registers a cleanup that restores them, switches SAS
 * off and picks a first random attitude. Each Tick forces full throttle and writes the current
 * pitch, yaw and roll, drawing new values every 0.4 seconds. Stop runs the registered cleanup and
 * clears the vessel, so any later Tick does nothing.
 */
using System;


using ConnectorLib.JSON;

using UnityEngine;



namespace PriroTia.Delegates.Effects.Implementations;



[Effect("jebtakescontrol", 15, "jebtakescontrol", "randthrust", "spinvessel", "kraken")]

public class JebTakesControl : Effect

{

    private const string CLEANUP_KEY = "jeb_controls";

    /// <summary>
    /// Seconds between fresh random stick positions.
    /// </summary>
    private const float REAIM_SECONDS = 0.4f;



    private bool m_priorSas;

    private float m_priorThrottle;

    /// <summary>
    /// Null whenever the effect is not driving a vessel; Tick checks it before touching controls.
    /// </summary>
    private Vessel m_vessel;

    private float m_aimTimer;

    private float m_pitch;

    private float m_yaw;

    private float m_roll;



    public JebTakesControl(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }



    public override EffectResponse Start(EffectRequest request)

    {

        try

        {

            m_vessel = KSP.ActiveVessel;

            if (m_vessel == null)

            {

                return EffectResponse.Retry(request.id, "Only available while flying a vessel.");

            }



            // Saves the SAS state and throttle before forcing them, so Stop can put them back
            // through the cleanup key.
            m_priorSas = m_vessel.ActionGroups[KSPActionGroup.SAS];

            m_priorThrottle = m_vessel.ctrlState.mainThrottle;

            Vessel captured = m_vessel;

            // The cleanup targets the vessel captured at Start, even if the active vessel changes
            // later. It reads m_priorSas and m_priorThrottle when it runs, not when it is registered.
            EffectCleanup.Register(CLEANUP_KEY, () =>

            {

                if (captured != null)

                {

                    captured.ActionGroups.SetGroup(KSPActionGroup.SAS, m_priorSas);

                    captured.ctrlState.mainThrottle = m_priorThrottle;

                }

            });



            m_vessel.ActionGroups.SetGroup(KSPActionGroup.SAS, false);

            // The first Tick drives this below zero and re-aims again at once, so the Reaim below
            // only sets the attitude until that Tick.
            m_aimTimer = 0f;

            Reaim();



            Mod.ShowGameUiMessage("Jeb has taken the controls. Brace.");



            return new EffectResponse(request.id, EffectStatus.Success);

        }

        catch (System.Exception ex)

        {

            Mod.Logger.LogError($"jebtakescontrol failed: {ex}");

            return EffectResponse.Retry(request.id, "Jeb missed his ride. Try again.");

        }

    }



    public override EffectResponse Tick(EffectRequest request)

    {

        if (m_vessel == null)

        {

            // Idle when no vessel was captured, as after Stop or a Start that found no active
            // vessel.
            return null;

        }



        // Counts down by frame time; at 0.02 seconds per tick a new aim comes every 20 ticks.
        m_aimTimer -= PriroTiaMod.DeltaTime;

        if (m_aimTimer <= 0f)

        {

            Reaim();

            m_aimTimer = REAIM_SECONDS;

        }



        FlightCtrlState state = m_vessel.ctrlState;

        // All four inputs are written on every tick, not only on re-aim, so the forced values are
        // applied again each time.
        state.mainThrottle = 1f;

        state.pitch = m_pitch;

        state.yaw = m_yaw;

        state.roll = m_roll;



        return null;

    }



    public override EffectResponse Stop(EffectRequest request)

    {

        EffectCleanup.Complete(CLEANUP_KEY);

        m_vessel = null;

        return EffectResponse.Finished(request.id);

    }



    private void Reaim()

    {

        // Each axis covers the full control range of -1 to 1.
        m_pitch = UnityEngine.Random.Range(-1f, 1f);

        m_yaw = UnityEngine.Random.Range(-1f, 1f);

        m_roll = UnityEngine.Random.Range(-1f, 1f);

    }

}
