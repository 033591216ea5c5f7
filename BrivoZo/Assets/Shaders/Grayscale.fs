#version 120

// Grayscale: the tinted texel reduced to its luma (Rec. 601 weights); alpha is kept.
uniform sampler2D texture0;

void main()
{
    vec4 c = texture2D(texture0, gl_TexCoord[0].st) * gl_Color;
    float y = dot(c.rgb, vec3(0.299, 0.587, 0.114));
    gl_FragColor = vec4(y, y, y, c.a);
}
