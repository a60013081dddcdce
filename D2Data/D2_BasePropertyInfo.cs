/*
 * Holds one property entry as a property number, a parameter and a minimum and maximum, all plain
 * integers.
 */
namespace D2Data {
    public class D2_BasePropertyInfo {
        public int property;
        public int param, min, max;
        public D2_BasePropertyInfo(int property, int param, int min, int max) {
            this.property = property;
            this.param = param;
            this.min = min;
            this.max = max;
        }
    }
}
