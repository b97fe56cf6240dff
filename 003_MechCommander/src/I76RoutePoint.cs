/// <summary>
/// One emitted route point: world X and Z plus a Ground, Road or Bridge flag.
/// </summary>
public struct I76RoutePoint
{
	public const int Ground = 0;
	public const int Road = 1;
	public const int Bridge = 2;

	public float X;
	public float Z;
	public int Flag;

	public I76RoutePoint(float p_x, float p_z, int p_flag)
	{
		X = p_x;
		Z = p_z;
		Flag = p_flag;
	}
}
