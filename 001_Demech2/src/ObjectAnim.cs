/*
 * Scales a value by mode: mode 1 adds half (100 becomes 150), mode 3 removes a quarter (100
 * becomes 75), and other modes leave it unchanged.
 */
namespace Demech2 {
public static class ObjectAnim {
    public static int ScaleBySpeedLevel(int p_mode, int p_value) {
        switch (p_mode) {
        case 1:
            return p_value + (p_value >> 1);
        case 3:
            return p_value - (p_value >> 2);
        default:
            return p_value;
        }
    }
}
}
