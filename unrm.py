import re,sys
p=sys.argv[1]
s=open(p).read()
for f in sys.argv[2:]:
    pat=r'\n\s*<Compile Remove="'+re.escape(f)+r'" />[^\n]*'
    n=len(s)
    s=re.sub(pat,'',s)
    if len(s)==n: print("nf",f)
open(p,'w').write(s)
