#version 120

// Inverse: the tinted texel with its colour channels inverted; alpha is kept.
uniform sampler2D texture0;

void main()
{
    vec4 c = texture2D(texture0, gl_TexCoord[0].st) * gl_Color;
    gl_FragColor = vec4(vec3(1.0) - c.rgb, c.a);
}
