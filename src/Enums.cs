namespace arxWorker
{
    public enum enum狀態 { 空手, 作多, 作空, 停止 }

    public enum enum貨幣2 { USDT, ETH, BTC }

    // StgBDS takes the value mod 7 as DayOfWeek, where Sunday is 0.
    public enum enum日周期 { 任一日 = 0, 星期一 = 1, 星期二 = 2, 星期三 = 3, 星期四 = 4, 星期五 = 5, 星期六 = 6, 星期日 = 7, 每n分 = 8 }

    public enum enum交易周期 { 日, 分 }

    public enum enum策略方向 { 只作多, 只作空, 多空都作 }

    public enum enum中線原則 { 遇中線不出場, 遇中線出場 }

    public enum enum部位管理 { 固定口數, 槓桿 }
}
