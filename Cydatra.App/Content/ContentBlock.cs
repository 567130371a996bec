/*
 * Declares the notice card kinds and the content block kinds; only ContentBlockKind is public.
 */
using System.Diagnostics.CodeAnalysis;

namespace Cydatra.App.Content
{
    internal enum NoticeCardKind { Feed, Subscription, Broadcast }

    public enum ContentBlockKind
    {
        Title,
        Text,
        Steps,
        Button,
        KeyField,
        Qr,
        Divider,
        Callout,
        Lead,
        List
    }
}
