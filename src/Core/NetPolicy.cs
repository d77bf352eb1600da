/*
 * Decides whether an incoming message may be acted on, using its kind, whether the sender is the
 * host, the sender's actor number, the current hunter and the actor the payload names. SourceOf
 * maps each kind to a sender class, CarriesAuthor says whether the payload names an actor, and
 * Accepts combines both into one answer.
 */
namespace PeakMode.Core
{
    /// <summary>谁能发出哪条消息。</summary>
    public enum MsgSource
    {
        /// <summary>只有宿主。</summary>
        HostOnly,
        /// <summary>只有猎人。</summary>
        HunterOnly,
        /// <summary>本人（载荷里的 Author 必须等于发送者）。</summary>
        SelfOnly,
        /// <summary>任何人。</summary>
        Anyone,
    }

    /// <summary>
    /// Peak 自己没有来源/接收者/频道/时序这四道校验，所以这张表就是全部的校验面。
    /// 带"谁干的"参数的消息（ApplyInvis.caster、AcceptItem.actor、Passive.Actor）
    /// 必须在这里逐条登记成 SelfOnly，否则客户端就能代替别人点亮被动、改别人的武器。
    /// </summary>
    public static class NetPolicy
    {
        public static MsgSource SourceOf(Msg msg)
        {
            switch (msg)
            {
                // 宿主才发。收到别人发的一律丢。
                case Msg.Phase:
                case Msg.Hunter:
                case Msg.Mode:
                case Msg.Outcome:
                case Msg.FreezeStart:
                case Msg.CampfirePunish:
                case Msg.CampfireXp:
                    return MsgSource.HostOnly;

                // 猎人本人。客户端猎人也要能发，不然云端房间里猎人点不动自己的大件。
                case Msg.DaggerHit:
                case Msg.TeleportWarn:
                case Msg.Invis:
                case Msg.HunterPassive:
                    return MsgSource.HunterOnly;

                // 载荷里自带 Author，必须等于发送者。
                case Msg.Vote:
                case Msg.SurvivorSummit:
                case Msg.ItemChosen:
                case Msg.Passive:
                case Msg.ItemRequest:
                case Msg.SurvivorItemState:
                case Msg.UnityBuff:
                case Msg.FleeTrigger:
                    return MsgSource.SelfOnly;

                case Msg.HelloReq:
                    return MsgSource.HostOnly;

                case Msg.HelloAck:
                    return MsgSource.Anyone;
            }
            // Kinds not listed fall through to HostOnly, so a new message kind is refused from
            // non-hosts until it is added here.
            return MsgSource.HostOnly;
        }

        /// <summary>这条消息的载荷里有没有"谁干的"参数。</summary>
        public static bool CarriesAuthor(Msg msg)
        {
            switch (msg)
            {
                case Msg.Vote:
                case Msg.SurvivorSummit:
                case Msg.Invis:
                case Msg.ItemChosen:
                case Msg.Passive:
                case Msg.ItemRequest:
                case Msg.HunterPassive:
                case Msg.SurvivorItemState:
                case Msg.UnityBuff:
                case Msg.FleeTrigger:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// 单条消息的放行准则。写成纯函数是因为它只由状态和消息种类决定，
        /// ModeController.AcceptAuthor 里用的是这个同一份，没有第二份白名单。
        /// </summary>
        public static bool Accepts(Msg msg, bool senderIsHost, int senderActor, int hunterActor, int claimedAuthor)
        {
            switch (SourceOf(msg))
            {
                case MsgSource.HostOnly:
                    // Host messages are judged only on the sender flag; actor numbers are ignored.
                    return senderIsHost;

                case MsgSource.HunterOnly:
                    // Actor 0 counts as no actor, so with no hunter assigned every HunterOnly
                    // message is refused. Invis carries an author and must name the sender, while
                    // DaggerHit and TeleportWarn pass on the sender being the hunter alone.
                    if (senderActor == 0 || hunterActor == 0 || senderActor != hunterActor) return false;
                    // 带"谁干的"的必须等于发送者，不然猎人就能点亮别人的被动。
                    return !CarriesAuthor(msg) || claimedAuthor == senderActor;

                case MsgSource.SelfOnly:
                    // This branch always compares claimedAuthor, so every SelfOnly kind is also
                    // listed in CarriesAuthor, and a new one needs adding to both.
                    return senderActor != 0 && claimedAuthor == senderActor;

                default:
                    // SourceOf returns Anyone only for HelloAck.
                    return true;
            }
        }
    }
}
