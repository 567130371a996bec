/*
 * A plain mutable state holder for the invite-friends form: mode, texts, link or bare code,
 * counters, and flags for loading, binding and copy feedback, all as public fields. It starts in
 * Loading mode with the field treated as a link.
 */
using Cydatra.Core;

namespace Cydatra.App.Ui
{
    // Состояние формы «Пригласить друзей».
    internal sealed class FriendsModel
    {
        public FriendsMode Mode = FriendsMode.Loading;
        public string Subtitle;
        public string Lead;
        public string FieldText;
        public bool FieldIsLink = true;
        /// <summary>Голый код — его копируют отдельно.</summary>
        public string Code;
        public int? Invited;
        public int? DaysEarned;
        public bool Loading;
        public bool RefreshFailed;
        public FriendsBind Bind;
        public string BindError;
        public string BindClosed;
        public bool BindBusy;
        public bool LinkCopied;
        public bool CodeCopied;
        public string CopyError;
    }
}
