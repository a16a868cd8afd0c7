/*
 * Runs HeatWave's update, but snapshots the session colour grade and the level's lastColorGrade,
 * colorGradeEase and colorGradeEaseSpeed first and restores all four afterwards, so the base
 * Update leaves colour grading as it was.
 */
using Monocle;
using MonoMod.Utils;

namespace Celeste.Mod.ZalrotraHelper
{
    public class HeatWaveGradeFix : HeatWave
    {
        public override void Update(Scene scene)
        {
            Level level = scene as Level;
            DynData<Level> data = new DynData<Level>(level);
            string grade = level.Session.ColorGrade;
            object last = data["lastColorGrade"], ease = data["colorGradeEase"], easeSpeed = data["colorGradeEaseSpeed"];
            base.Update(scene);
            level.Session.ColorGrade = grade;
            data["lastColorGrade"] = last;
            data["colorGradeEase"] = ease;
            data["colorGradeEaseSpeed"] = easeSpeed;
        }
    }
}
