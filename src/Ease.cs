using System;

namespace BipFlowSetup
{
    // Curvas de animação no modelo do cubic-bezier do CSS.
    static class Ease
    {
        // Com false, toda animação vai direto ao estado final.
        public static bool Enabled = true;

        public static double Clamp01(double t)
        {
            return t < 0 ? 0 : (t > 1 ? 1 : t);
        }

        // ease = cubic-bezier(0.25,0.1,0.25,1).
        public static double Css(double t)
        {
            return Bezier(0.25, 0.1, 0.25, 1, t);
        }

        public static double InOut(double t)
        {
            return Bezier(0.42, 0.0, 0.58, 1, t);
        }

        public static double Out(double t)
        {
            return Bezier(0.0, 0.0, 0.58, 1, t);
        }

        // Passa do fim e volta (y1 > 1).
        public static double Pop(double t)
        {
            return Bezier(0.2, 1.4, 0.4, 1, t);
        }

        // Andamento de interpolacao (0..1) do instante `now` na janela [start, start+dur];
        // fora dela, o estado final. Com Enabled em false, o valor final direto.
        public static double Progress(double now, double start, double dur)
        {
            // A zero or negative duration also returns 1, which avoids dividing by zero.
            if (!Enabled || dur <= 0) return 1;
            return Clamp01((now - start) / dur);
        }

        // cubic-bezier(x1,y1,x2,y2): acha o parâmetro com x = t por Newton (até 8 passos),
        // com busca binária quando Newton não converge, e devolve o y.
        public static double Bezier(double x1, double y1, double x2, double y2, double t)
        {
            t = Clamp01(t);
            // The endpoints are returned exactly, because the curve always passes through (0,0)
            // and (1,1).
            if (t == 0 || t == 1) return t;
            double u = t;
            for (int i = 0; i < 8; i++)
            {
                double x = Coord(x1, x2, u) - t;
                double d = Deriv(x1, x2, u);
                // A near-zero slope stops Newton early. The check below then falls back to
                // bisection.
                if (Math.Abs(x) < 1e-6 || Math.Abs(d) < 1e-6) break;
                u -= x / d;
            }
            // At most 40 halvings of [0,1], well beyond the 1e-6 tolerance.
            if (u < 0 || u > 1 || Math.Abs(Coord(x1, x2, u) - t) > 1e-4)
            {
                double lo = 0, hi = 1;
                u = t;
                for (int i = 0; i < 40; i++)
                {
                    double x = Coord(x1, x2, u);
                    if (Math.Abs(x - t) < 1e-6) break;
                    if (x < t) lo = u; else hi = u;
                    u = (lo + hi) / 2;
                }
            }
            return Coord(y1, y2, u);
        }

        static double Coord(double p1, double p2, double u)
        {
            double c = 1 - u;
            // Cubic Bernstein form with the end points fixed at 0 and 1.
            return 3 * c * c * u * p1 + 3 * c * u * u * p2 + u * u * u;
        }

        static double Deriv(double p1, double p2, double u)
        {
            double c = 1 - u;
            // The derivative of Coord with respect to u, used for the Newton steps.
            return 3 * c * c * p1 + 6 * c * u * (p2 - p1) + 3 * u * u * (1 - p2);
        }
    }
}
