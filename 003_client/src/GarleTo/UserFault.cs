using System;

namespace GarleTo {
    // A failure whose message is shown to the user as it is.
    internal class UserFault : Exception {
        internal UserFault(string message) : base(message) { }
    }

    internal sealed class AccessRevokedFault : UserFault {
        internal AccessRevokedFault() : base("Доступ отозван. Введите новый код.") { }
    }
}
