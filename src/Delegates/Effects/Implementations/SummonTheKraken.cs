/*
 * While active, shakes the active vessel on every tick with a random impulse torque and a random
 * throttle. Start only checks that a vessel is active and records that vessel's throttle, and Stop
 * writes it back. Tick looks up KSP.ActiveVessel afresh each time, so after a vessel switch the
 * new vessel is shaken while Stop restores only the vessel captured at Start.
 */
using System;

using ConnectorLib.JSON;

using UnityEngine;



namespace PriroTia.Delegates.Effects.Implementations;



[Effect("kraken", 10, "kraken", "spinvessel", "jebtakescontrol")]

public class SummonTheKraken : Effect

{

    private Vessel m_vessel;

    private float m_priorThrottle;



    public SummonTheKraken(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }



    public override EffectResponse Start(EffectRequest request)

    {

        try

        {

            if (KSP.ActiveVessel == null)

            {

                return EffectResponse.Retry(request.id, "Only available while flying a vessel.");

            }



            // The shaking happens only in Tick; the throttle it scrambles is saved here so Stop
            // can hand it back.
            m_vessel = KSP.ActiveVessel;

            m_priorThrottle = m_vessel.ctrlState.mainThrottle;

            Mod.ShowGameUiMessage("The Kraken has been summoned!");



            return new EffectResponse(request.id, EffectStatus.Success);

        }

        catch (System.Exception ex)

        {

            Mod.Logger.LogError($"kraken failed: {ex}");

            return EffectResponse.Retry(request.id, "The Kraken hit snooze. Try again.");

        }

    }



    public override EffectResponse Tick(EffectRequest request)

    {

        Vessel vessel = KSP.ActiveVessel;

        if (vessel == null)

        {

            return null;

        }



        // Uses the vessel's own Rigidbody if it has one and otherwise the root part's; with
        // neither, the torque is skipped but the throttle is still scrambled.
        Rigidbody rb = vessel.GetComponent<Rigidbody>();

        if (rb == null)

        {

            rb = vessel.rootPart?.rb;

        }



        // Each axis gets an impulse between -120 and 120 on every tick, so the total shaking grows
        // with the tick rate.
        rb?.AddTorque(

            new Vector3(

                UnityEngine.Random.Range(-120f, 120f),

                UnityEngine.Random.Range(-120f, 120f),

                UnityEngine.Random.Range(-120f, 120f)),

            ForceMode.Impulse);



        // Random.value lies between 0 and 1, the full throttle range.
        vessel.ctrlState.mainThrottle = UnityEngine.Random.value;



        return null;

    }




    public override EffectResponse Stop(EffectRequest request)

    {

        // Null when Start never got as far as capturing a vessel, leaving nothing to restore.
        if (m_vessel != null)

        {

            m_vessel.ctrlState.mainThrottle = m_priorThrottle;

        }



        return EffectResponse.Finished(request.id);

    }

}
