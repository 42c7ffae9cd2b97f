namespace OmsiBoardingBalancer;

/// <summary>
/// 一個會直接寫入記憶體的乘客移動速度覆寫資料工作項目
/// </summary>
/// <param name="Identity">要改寫資料的乘客身分</param>
/// <param name="MaxSpeed">要改寫的乘客最大移動速度，要設定為 <c>null</c> 以改用原本 OMSI 的預設值</param>
/// <param name="DesiredSpeed">要改寫的乘客期望移動速度（跑/走），要設定為 <c>null</c> 以改用原本 OMSI 的預設值</param>
/// <param name="IsRestore">設定為 <c>true</c> 的話，表示該乘客現在由 OMSI 接管、正要回復原本的值，此回復操作僅在
/// <see cref="MaxSpeed"/> 與 <see cref="DesiredSpeed"/> 兩個值均屬於 <c>null</c> 時有效，若兩者均非
/// <c>null</c> 則不會進行回復工作</param>
internal readonly record struct PassengerSpeedWrite(PassengerSpeedIdentity Identity, float? MaxSpeed, float? DesiredSpeed, bool IsRestore);
