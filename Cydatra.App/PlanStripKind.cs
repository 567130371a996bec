/*
 * Declares the plan accent, strip kind and call-to-action enums; None is the zero default in each.
 */
namespace Cydatra.App
{
    internal enum PlanAccent { None, Warning, Critical }
    internal enum PlanStripKind
    {
        None,
        N0,
        T1, T2, T3,
        A1, A2, A3,
        E1, E2, E3,
        X1, X2,
        S1,
        R2,
    }
    internal enum PlanCtaAction { None, Plans, Topup, MyPlan, Renew, Auth, Support }
    internal enum PlanCtaKind { None, Primary, Tonal, Link }
}
