# AWS virtual machine: an Ubuntu EC2 instance with a generated SSH key pair, a security group that
# opens SSH on {ssh_port} to {allowed_ssh_cidr} only, and cloud-init hardening as its user data.
# AwsProvider fills the placeholders in braces.

terraform {
  required_providers {
    aws   = { source = "hashicorp/aws" }
    tls   = { source = "hashicorp/tls" }
    local = { source = "hashicorp/local" }
  }
}

provider "aws" {
  region = "{region}"
}

data "aws_ami" "ubuntu" {
  most_recent = true
  owners      = ["099720109477"]

  filter {
    name   = "name"
    values = ["ubuntu/images/hvm-ssd/ubuntu-jammy-22.04-amd64-server-*"]
  }
}

resource "tls_private_key" "ssh" {
  algorithm = "RSA"
  rsa_bits  = 4096
}

resource "local_sensitive_file" "ssh_key" {
  content         = tls_private_key.ssh.private_key_pem
  filename        = "${path.module}/{resource_name}-key.pem"
  file_permission = "0400"
}

resource "aws_key_pair" "main" {
  key_name   = "{resource_name}-key"
  public_key = tls_private_key.ssh.public_key_openssh
}

resource "aws_security_group" "main" {
  name        = "{resource_name}-sg"
  description = "SSH access for {resource_name}"

  ingress {
    from_port   = {ssh_port}
    to_port     = {ssh_port}
    protocol    = "tcp"
    cidr_blocks = ["{allowed_ssh_cidr}"]
  }

  egress {
    from_port   = 0
    to_port     = 0
    protocol    = "-1"
    cidr_blocks = ["0.0.0.0/0"]
  }
}

resource "aws_instance" "main" {
  ami                    = data.aws_ami.ubuntu.id
  instance_type          = "{instance_type}"
  key_name               = aws_key_pair.main.key_name
  vpc_security_group_ids = [aws_security_group.main.id]

  user_data = <<EOT
{cloud_init_config}
EOT

  tags = {
    Name             = "{resource_name}"
    SecurityHardened = "{security_hardened}"
  }
}

output "resource_id" {
  value = aws_instance.main.id
}

output "public_ip" {
  value = aws_instance.main.public_ip
}

output "admin_username" {
  value = "ubuntu"
}

output "ssh_key_file" {
  value = abspath(local_sensitive_file.ssh_key.filename)
}

output "ssh_connection" {
  value = "ssh -i ${abspath(local_sensitive_file.ssh_key.filename)} -p {ssh_port} ubuntu@${aws_instance.main.public_ip}"
}

output "security_hardening" {
  value = "{security_summary}"
}
