/*
 * Three one-shot effects that change career resources: a cut of 20% of current funds, a flat grant
 * of 10,000 funds, and a grant of 50 science. Each Start first checks the game mode and answers
 * Unavailable when the mode lacks that resource. It then checks that the needed singleton exists
 * and answers Retry if it doesn't. Otherwise it applies the change tagged
 * TransactionReasons.Cheating and shows an in-game message. Any exception is logged and converted
 * into Retry.
 */
using ConnectorLib.JSON;
using System;

namespace PriroTia.Delegates.Effects.Implementations
{
    [Effect("fundingcut")]
    public class BudgetCuts : Effect
    {
        public BudgetCuts(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

        public override EffectResponse Start(EffectRequest request)
        {
            try
            {
                // The wrong mode yields Unavailable, while a missing Funding instance below yields
                // Retry.
                if (!KSP.IsCareer)
                    return EffectResponse.Unavailable(request.id, "Funds only exist in Career mode.");
                if (Funding.Instance == null)
                    return EffectResponse.Retry(request.id, "The accountant stepped out. Try again.");

                double current = Funding.Instance.Funds;
                // There is a floor on the cut: at 999 funds the request is retried rather than
                // applied.
                if (current < 1000.0)
                    return EffectResponse.Retry(request.id, "The program is too broke to cut.");

                // Adding the negative of a fifth of the balance takes, for example, 50,000 down to
                // 40,000; the smallest possible cut is 200, at exactly 1,000 funds.
                Funding.Instance.AddFunds(-current * 0.2, TransactionReasons.Cheating);
                Mod.ShowGameUiMessage("Budget cuts! The accountants weep.");
                return new EffectResponse(request.id, EffectStatus.Success);
            }
            catch (Exception ex)
            {
                Mod.Logger.LogError($"fundingcut failed: {ex}");
                return EffectResponse.Retry(request.id, "The auditors got lost. Try again.");
            }
        }
    }

    [Effect("bailout")]
    public class BailoutPackage : Effect
    {
        public BailoutPackage(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

        public override EffectResponse Start(EffectRequest request)
        {
            try
            {
                if (!KSP.IsCareer)
                    return EffectResponse.Unavailable(request.id, "Funds only exist in Career mode.");
                if (Funding.Instance == null)
                    return EffectResponse.Retry(request.id, "The accountant stepped out. Try again.");

                // The grant is a flat amount that doesn't depend on the current balance and has no
                // upper limit.
                Funding.Instance.AddFunds(10000.0, TransactionReasons.Cheating);
                Mod.ShowGameUiMessage("A bailout package arrives! +10,000 funds.");
                return new EffectResponse(request.id, EffectStatus.Success);
            }
            catch (Exception ex)
            {
                Mod.Logger.LogError($"bailout failed: {ex}");
                return EffectResponse.Retry(request.id, "The check bounced. Try again.");
            }
        }
    }

    [Effect("researchgrant")]
    public class ResearchGrant : Effect
    {
        public ResearchGrant(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

        public override EffectResponse Start(EffectRequest request)
        {
            try
            {
                // Availability is gated on KSP.HasScience, not KSP.IsCareer, unlike the two funds
                // effects.
                if (!KSP.HasScience)
                    return EffectResponse.Unavailable(request.id, "Science only exists in Career and Science modes.");
                if (ResearchAndDevelopment.Instance == null)
                    return EffectResponse.Retry(request.id, "The R&D complex is closed right now.");

                // A fixed 50 science points, passed as a float, is added to the R&D pool.
                ResearchAndDevelopment.Instance.AddScience(50f, TransactionReasons.Cheating);
                Mod.ShowGameUiMessage("A research grant comes through! +50 science.");
                return new EffectResponse(request.id, EffectStatus.Success);
            }
            catch (Exception ex)
            {
                Mod.Logger.LogError($"researchgrant failed: {ex}");
                return EffectResponse.Retry(request.id, "The grant paperwork was rejected. Try again.");
            }
        }
    }
}
