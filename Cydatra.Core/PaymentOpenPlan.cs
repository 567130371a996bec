/*
 * Immutable result of PaymentPageOpen.PlanFor: the kind of plan, the launch attempts, the reported
 * default browser kind and, when one was picked, the browser name.
 */
using System.Collections.Generic;

namespace Cydatra.Core {
    /// <summary>
    /// План открытия страницы оплаты: вид плана, попытки запуска и выбранный браузер.
    /// </summary>
    public sealed class PaymentOpenPlan {
        public PaymentOpenPlan(PaymentOpenPlanKind kind, IList<BrowserLaunch> attempts, string defaultBrowser, string chosenBrowser) {
            Kind = kind;
            // A null list becomes an empty one, so Attempts is never null for callers.
            Attempts = attempts ?? new List<BrowserLaunch>();
            DefaultBrowser = defaultBrowser;
            ChosenBrowser = chosenBrowser;
        }

        public PaymentOpenPlanKind Kind { get; private set; }

        public IList<BrowserLaunch> Attempts { get; private set; }

        public string DefaultBrowser { get; private set; }

        public string ChosenBrowser { get; private set; }
    }
}
