/*
 * Bends the wing, head and abdomen bones into a folded dive pose each fixed step. One blend fades
 * the whole pose in and out, and one compactness value sets how tight the fold is for the current
 * dive skill.
 */
using UnityEngine;

namespace Mothra1961.Flight
{
    // Dive posture: the wings fold, the tail trails.
    public sealed class MothraDiveMotion
    {
        readonly MothraFlightController flight;
        readonly Transform head;
        readonly Transform[,] wings=new Transform[4,3];readonly Quaternion[,] restWings=new Quaternion[4,3];readonly Transform[]abdomen=new Transform[9];
        float blend,compact;
        public float Compact => compact;
        /// <summary>
        /// Wing rows are filled fore L, fore R, hind L, hind R, so in Apply an even index is a left
        /// wing and an index below 2 is a forewing.
        /// </summary>
        public MothraDiveMotion(MothraFlightController f){flight=f;head=f.Bone("Head");int i=0;foreach(string side in new[]{"fore","hind"})foreach(string lr in new[]{"L","R"}){for(int j=0;j<3;j++){string path="Wing."+side+"."+lr+"."+(j+1).ToString("00");wings[i,j]=f.Bone(path);restWings[i,j]=f.RestRotation(path);}i++;}for(int n=0;n<9;n++)abdomen[n]=f.Bone("Abdomen."+(n+1).ToString("00"));}
        public void Apply(MothraSkill skill,float age,float speed)
        {
            bool target=skill==MothraSkill.DiveAlign||skill==MothraSkill.DiveStrike||skill==MothraSkill.DiveRecover;
            // Blend takes 0.45 s of fixed steps to move fully in or out, and the pose is skipped
            // once it reaches 0.
            blend=Mathf.MoveTowards(blend,target?1:0,Time.fixedDeltaTime/.45f);if(blend<=0)return;
            // For example, DiveStrike at speed 63 gives InverseLerp = 0.5 and a target of 0.675.
            // Any skill other than the three dive skills targets 0.
            float compactTarget=skill==MothraSkill.DiveStrike?Mathf.Lerp(.35f,1,Mathf.InverseLerp(16,110,speed)):skill==MothraSkill.DiveAlign?.35f*Mathf.SmoothStep(0,1,age/2):skill==MothraSkill.DiveRecover?Mathf.Lerp(1,0,Mathf.SmoothStep(0,1,age/1.8f)):0;
            compact=Mathf.MoveTowards(compact,compactTarget,Time.fixedDeltaTime*1.5f);
            // Root segments fold 24 (fore) or 32 (hind) degrees at full compactness and outer
            // segments fold 7. A sine lag gives each segment its own phase.
            for(int w=0;w<4;w++){float side=w%2==0?-1:1;for(int j=0;j<3;j++){Transform t=wings[w,j];Quaternion parent=t.parent.rotation*restWings[w,j];float lag=(1.6f-(j+1)*.22f)*Mathf.Sin(age*10-(j+1)*.5f);float fold=compact*(j==0?(w<2?24:32):7);float lift=compact*(j==0?18:4)+lag*compact;Quaternion goal=Quaternion.AngleAxis(side*lift,flight.transform.forward)*Quaternion.AngleAxis(side*fold,flight.transform.up)*parent;t.rotation=Quaternion.Slerp(t.rotation,goal,blend*compact);} }
            // The head yaws toward the horizontal velocity, clamped to ±18 degrees. This is undone
            // when the mouth drops within 0.45 of the ground.
            Quaternion headRest=head.localRotation;head.localRotation*=Quaternion.Euler(-3*compact,Mathf.Clamp(Vector3.SignedAngle(flight.transform.forward,Vector3.ProjectOnPlane(flight.Body.velocity,Vector3.up),Vector3.up),-18,18)*compact,0);if(flight.MouthPosition.y<flight.GroundHeight+.45f)head.localRotation=headRest;
            // Each abdomen segment pitches with a traveling sine ripple scaled by compactness.
            for(int i=0;i<9;i++)abdomen[i].localRotation*=Quaternion.Euler(-.5f*compact+.35f*Mathf.Sin(age*8-(i+1)*.22f)*compact,0,0);
        }
    }
}
