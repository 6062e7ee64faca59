using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Форма загона зверя: входные ворота, нормаль от них, глубина и ширина влево и вправо.
    /// Координаты «плоскости» и «сбоку» считаются от ворот вдоль нормали и поперёк неё.
    /// </summary>
    public readonly struct PenShape
    {
        /// <summary>Центр входного прохода в мире (мировые метры).</summary>
        public float GateX { get; }
        public float GateZ { get; }

        /// <summary>Единичная нормаль входа; нулевая, если направление вырождено.</summary>
        public float NormalX { get; }
        public float NormalZ { get; }

        /// <summary>Глубина вдоль нормали, метры.</summary>
        public float Depth { get; }

        /// <summary>Ширина влево и вправо от оси, метры.</summary>
        public float Left { get; }
        public float Right { get; }

        /// <summary>Есть ли у входа дверь и её идентификатор.</summary>
        public bool HasDoor { get; }
        public long DoorId { get; }

        public PenShape(float gateX, float gateZ, float normalX, float normalZ, float depth,
            float left, float right, bool hasDoor, long doorId)
        {
            GateX = gateX;
            GateZ = gateZ;
            DoorId = doorId;
            HasDoor = hasDoor;
            // нормализовать; вырожденная нормаль становится нулевой
            float n = (float)Math.Sqrt(normalX * normalX + normalZ * normalZ);
            // The length is computed in float, so components beyond about 1.8e19 overflow to
            // infinity and become the zero normal. For example, (3, 4) becomes (0.6, 0.8).
            if (!Finite(n) || n < 0.0001f)
            {
                NormalX = 0f;
                NormalZ = 0f;
            }
            else
            {
                NormalX = normalX / n;
                NormalZ = normalZ / n;
            }
            // A non-finite size becomes 0. Depth 0 fails Valid, but a zeroed Left can still pass
            // if Right is at least 2.
            Depth = Finite(depth) ? depth : 0f;
            Left = Finite(left) ? left : 0f;
            Right = Finite(right) ? right : 0f;
        }

        static bool Finite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);

        /// <summary>Корректна только если есть ось прохода, глубина 2.5–28 м и суммарная ширина не меньше 2 м.</summary>
        public bool Valid => Finite(GateX) && Finite(GateZ) && (NormalX != 0f || NormalZ != 0f)
            && Depth >= 2.5f && Depth <= 28f
            && Left >= 0f && Right >= 0f && Left + Right >= 2f;

        /// <summary>Координата вдоль нормали от ворот.</summary>
        public float Plane(float x, float z) => (x - GateX) * NormalX + (z - GateZ) * NormalZ;

        /// <summary>Боковая координата: проекция на поперечную ось.</summary>
        public float Lateral(float x, float z)
            => (x - GateX) * -NormalZ + (z - GateZ) * NormalX;

        /// <summary>Перевести координаты формы обратно в мировые (X, Z).</summary>
        public void Point(float plane, float lateral, out float x, out float z)
        {
            // This is the inverse of Plane and Lateral while the normal is unit length. With
            // normal (0, 1), plane 3 and lateral 2 give (GateX - 2, GateZ + 3). A zero normal maps
            // every point to the gate.
            x = GateX + NormalX * plane - NormalZ * lateral;
            z = GateZ + NormalZ * plane + NormalX * lateral;
        }
    }
}
