using System;

namespace GURU.Core.Data.IQ
{
    public class IQSample
    {
        public double PRTSecs;

        public float I;
        public float Q;
        public double A;
        public double P;
        public IQSample(float _I, float _Q)
        {
            I = _I;
            Q = _Q;

            A = Math.Sqrt(I * I + Q * Q);
            // Atan2 gives a phase between -π and π; for example, I=3 and Q=4 give A=5 and P≈0.927.
            P = Math.Atan2(Q, I);

        }


        public IQSample(double _I, double _Q)
        {
            I = (float) _I;
            Q = (float) _Q;
            A = Math.Sqrt(I * I + Q * Q);
            P = Math.Atan2(Q, I);

        }

        public IQSample MultiplyBy(IQSample B)
        {
            IQSample A = this;
            // For example, (1+2i)(3+4i) gives real 3-8=-5 and imag 4+6=10; PRTSecs of the result
            // stays 0.
            double real = A.I * B.I - A.Q * B.Q;
            double imag = A.I * B.Q + A.Q * B.I;

            return new IQSample(real, imag);
        }
    }

    

}
