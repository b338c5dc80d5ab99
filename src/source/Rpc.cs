using System.Collections;
using System.Collections.Generic;

namespace AIBridge
{
    public delegate object SyncHandler(Args a);
    public delegate IEnumerator AsyncHandler(Call c);
}
