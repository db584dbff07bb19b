namespace dradaVex
{
    /// <summary>
    /// 장치의 상태(알 수 없음, 활성화, 비활성화)
    /// </summary>
    public enum DeviceStatus
    {
        Unknown,
        Enabled,
        Disabled,
    }
}
