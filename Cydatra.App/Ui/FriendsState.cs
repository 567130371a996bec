/*
 * Declares the friends panel's display mode and binding state enums.
 */
namespace Cydatra.App.Ui
{
    internal enum FriendsMode { Native, Fallback, Loading }
    internal enum FriendsBind { Hidden, Form, Done, Closed }
}
